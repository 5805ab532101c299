/*
 * Holds an automatic jump-list destination together with a timestamp, both fixed when the object
 * is constructed.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp(
    AutomaticDestination automaticDestination,
    DateTime             timestamp
)
{
    #region Properties

    public AutomaticDestination AutomaticDestination => automaticDestination;
    public DateTime             Timestamp            => timestamp;

    #endregion
}
