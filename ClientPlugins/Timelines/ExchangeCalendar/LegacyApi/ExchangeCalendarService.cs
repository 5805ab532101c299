/*
 * Fetches calendar items between two dates from an Exchange Web Services SOAP endpoint. The public
 * method builds an HTTPS client using Basic credentials and passes it, with a calendar view, to a
 * private overload. That overload runs a shallow FindItem on the calendar folder, checks the first
 * response message and returns its items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to) 
        {
            var binding = new BasicHttpBinding
            {
                Security =
                {
                    Mode = BasicHttpSecurityMode.Transport,
                    Transport =
                    {
                        ClientCredentialType = HttpClientCredentialType.Basic
                    }
                }
            };
            // The EWS_URL environment variable overrides the built-in address. A malformed value
            // makes the Uri constructor throw.
            var address = new EndpointAddress(new Uri(Environment.GetEnvironmentVariable("EWS_URL") ?? "https://exchangemail.example/EWS/exchange.asmx"));


            var client = new ExchangeServicePortTypeClient(binding, address);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            // At most 500 entries are requested, and the cap is sent only because
            // MaxEntriesReturnedSpecified is true.
            return GetCalendarItems(client, new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 500,
                MaxEntriesReturnedSpecified = true
            });
        }

        static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType calendar)
        {
            var request = new FindItemType
            {
                Traversal = ItemQueryTraversalType.Shallow
            };

            request.ParentFolderIds = new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType) request.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

            request.ItemShape = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.Default
            };
            request.Item = calendar;

            var response = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, request));
            // Only the first response message is checked. Any class other than Success, including
            // Warning, throws with that message's code and text.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format("Exchange365 Error: {0} - {1}", response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            
            var items = ((ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item);
            // A null Items means no matching entries, so an empty array is returned. Cast is
            // deferred, so a non-calendar item throws only when the caller enumerates.
            return items.Items is null ? new CalendarItemType[0] : items.Items.Cast<CalendarItemType>();
        }
    }
}
