// Stand-in for the generated EWS service reference: only the FindItem call and the types ExchangeCalendarService and ExchangeCalendarImporter use.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// Declares the WCF client side of the Exchange Web Services FindItem SOAP call, with
    /// EwsNamespaces holding the two XML namespaces each contract type is bound to. A caller fills
    /// a FindItemRequest whose FindItemType body names a CalendarView window, parent folders,
    /// traversal and item shape, and sends it through ExchangeServicePortTypeClient, which hands it
    /// to the WCF channel. XmlSerializer maps the reply back into FindItemResponse; calendar items
    /// are reached through FindItemResponse1.ResponseMessages.Items, then each message's
    /// RootFolder.Item, then that object's Items array.
    /// </summary>
    static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// ConfigurationName is the key under which a WCF configuration file can describe this
    /// contract's endpoint.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// The Action is sent as the SOAP action the server dispatches on; ReplyAction "*" accepts
        /// a reply with any action.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/exchange/services/2006/messages/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        /// <summary>
        /// Binding and address come from the caller, so no endpoint has to be looked up in
        /// configuration.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Channel is the proxy WCF builds from the binding and address; communication and fault
        /// exceptions surface here unchanged.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped, so the FindItem body member is written as the body's root element with no extra
    /// wrapper.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public object ExchangeImpersonation;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public object SerializedSecurityContext;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public object MailboxCulture;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public object RequestServerVersion;

        /// <summary>
        /// Unlike the object-typed headers, this enum field can never be null; left unset it holds
        /// Seconds, the first member.
        /// </summary>
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public object TimeZoneContext;

        /// <summary>
        /// The only body member, so Order 0 just fixes its place.
        /// </summary>
        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(object ExchangeImpersonation, object SerializedSecurityContext, object MailboxCulture, object RequestServerVersion, DateTimePrecisionType DateTimePrecision, object TimeZoneContext, FindItemType FindItem)
        {
            this.ExchangeImpersonation = ExchangeImpersonation;
            this.SerializedSecurityContext = SerializedSecurityContext;
            this.MailboxCulture = MailboxCulture;
            this.RequestServerVersion = RequestServerVersion;
            this.DateTimePrecision = DateTimePrecision;
            this.TimeZoneContext = TimeZoneContext;
            this.FindItem = FindItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// The element is named FindItemResponse, but the field needs another name because a C#
        /// member may not share its enclosing class's name.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }

        /// <summary>
        /// The typeof mapping gives an element name only to CalendarViewType, so the paging object
        /// must be that type to serialize.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public BasePagingType Item { get; set; }

        /// <summary>
        /// Each folder id is written as a DistinguishedFolderId element in the types namespace
        /// inside ParentFolderIds.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        Default
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BasePagingType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        /// <summary>
        /// XmlSerializer writes MaxEntriesReturned only while this flag is true, so setting the
        /// count alone leaves the attribute out.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType : BasePagingType
    {
        /// <summary>
        /// Written as an xs:dateTime attribute; the DateTime's Kind decides whether an offset or Z
        /// is included.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Lower case because XmlSerializer writes the enum member name as the attribute value.
        /// </summary>
        calendar
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Each FindItemResponseMessage element becomes a FindItemResponseMessageType, so readers
        /// cast items to that type to reach RootFolder.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        /// <summary>
        /// Left as a string, so any response code the server sends deserializes without an enum
        /// mismatch.
        /// </summary>
        public string ResponseCode { get; set; }

        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Holds an ArrayOfRealItemsType when an Items element is present, otherwise stays null;
        /// readers must cast.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// CalendarItem elements deserialize as CalendarItemType, the subtype carrying Start, End,
        /// IsAllDayEvent and Location.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Categories arrive as String child elements, one per category.
        /// </summary>
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
