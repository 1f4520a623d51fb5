using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ExchangeWebServices
{
    // The web-reference classes of Exchange Web Services: only the FindItem call and the members
    // that ExchangeMWI.CheckUMUserForVoiceMail uses.
    static class Ns
    {
        /// <summary>
        /// Both namespaces must match exactly what the server uses; an element in any other
        /// namespace is not bound and its member stays at its default.
        /// </summary>
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [WebServiceBinding(Name = "ExchangeServiceBinding", Namespace = Ns.Messages)]
    public class ExchangeServiceBinding : SoapHttpClientProtocol
    {
        /// <summary>
        /// FindItem's SoapHeader attribute names this field by string, so the two must be renamed
        /// together.
        /// </summary>
        public ExchangeImpersonationType ExchangeImpersonation;

        [SoapHeader("ExchangeImpersonation")]
        [SoapDocumentMethod(Ns.Messages + "/FindItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("FindItemResponse", Namespace = Ns.Messages)]
        public FindItemResponseType FindItem([XmlElement(Namespace = Ns.Messages)] FindItemType FindItem)
        {
            // Invoke sends the SOAP action Ns.Messages + "/FindItem"; with the bare parameter
            // style results[0] is the whole FindItemResponse element.
            object[] results = Invoke("FindItem", new object[] { FindItem });
            return (FindItemResponseType)results[0];
        }
    }

    [XmlType(Namespace = Ns.Types)]
    [XmlRoot("ExchangeImpersonation", Namespace = Ns.Types, IsNullable = false)]
    public class ExchangeImpersonationType : SoapHeader
    {
        public ConnectingSIDType ConnectingSID;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ConnectingSIDType
    {
        public string PrimarySmtpAddress;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;
        public RestrictionType Restriction;
        /// <summary>
        /// Written as a ParentFolderIds wrapper holding one DistinguishedFolderId element, in the
        /// types namespace, per entry.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", Namespace = Ns.Types, IsNullable = false)]
        public DistinguishedFolderIdType[] ParentFolderIds;
        /// <summary>
        /// Shallow is the only member and the enum's default, so this attribute is always written
        /// as Traversal="Shallow".
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum ItemQueryTraversalType { Shallow }

    [XmlType(Namespace = Ns.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
        /// <summary>
        /// Only PathToExtendedFieldType entries fit this array; the serializer throws on any other
        /// subclass, PathToUnindexedFieldType included.
        /// </summary>
        [XmlArrayItem("ExtendedFieldURI", typeof(PathToExtendedFieldType), IsNullable = false)]
        public BasePathToElementType[] AdditionalProperties;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum DefaultShapeNamesType { AllProperties }

    [XmlType(Namespace = Ns.Types)]
    public abstract class BasePathToElementType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class PathToExtendedFieldType : BasePathToElementType
    {
        [XmlAttribute]
        public string PropertyTag;
        [XmlAttribute]
        public MapiPropertyTypeType PropertyType;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum MapiPropertyTypeType { Binary }

    [XmlType(Namespace = Ns.Types)]
    public class PathToUnindexedFieldType : BasePathToElementType
    {
        [XmlAttribute]
        public UnindexedFieldURIType FieldURI;
    }

    [XmlType(Namespace = Ns.Types)]
    public enum UnindexedFieldURIType
    {
        /// <summary>
        /// On the wire the value is written as message:IsRead, not as the member name.
        /// </summary>
        [XmlEnum("message:IsRead")]
        messageIsRead
    }

    [XmlType(Namespace = Ns.Types)]
    public class DistinguishedFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    /// <summary>
    /// The member names are the serialized values, hence the lower case.
    /// </summary>
    [XmlType(Namespace = Ns.Types)]
    public enum DistinguishedFolderIdNameType { inbox, voicemail }

    [XmlType(Namespace = Ns.Types)]
    public class RestrictionType
    {
        /// <summary>
        /// Item takes only an IsEqualToType; any other object fails at serialization.
        /// </summary>
        [XmlElement("IsEqualTo", typeof(IsEqualToType))]
        public object Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class IsEqualToType
    {
        [XmlElement("FieldURI", typeof(PathToUnindexedFieldType))]
        public BasePathToElementType Item;
        public FieldURIOrConstantType FieldURIOrConstant;
    }

    [XmlType(Namespace = Ns.Types)]
    public class FieldURIOrConstantType
    {
        [XmlElement("Constant", typeof(ConstantValueType))]
        public object Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ConstantValueType
    {
        [XmlAttribute]
        public string Value;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Every entry is read as a FindItemResponseMessageType; cast to it to reach RootFolder.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class ResponseMessageType
    {
        public ResponseCodeType ResponseCode;
    }

    /// <summary>
    /// A response code other than these two makes the serializer throw while reading the response
    /// instead of giving a value.
    /// </summary>
    [XmlType(Namespace = Ns.Messages)]
    public enum ResponseCodeType { NoError, ErrorFolderNotFound }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Ns.Messages)]
    public class FindItemParentType
    {
        /// <summary>
        /// Item holds an ArrayOfRealItemsType when the Items element is present and stays null
        /// otherwise.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType), Namespace = Ns.Types)]
        public object Item;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Item and Message elements both land here in document order; a Message becomes a
        /// MessageType.
        /// </summary>
        [XmlElement("Item", typeof(ItemType))]
        [XmlElement("Message", typeof(MessageType))]
        public ItemType[] Items;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string ItemClass;
        [XmlElement("ExtendedProperty")]
        public ExtendedPropertyType[] ExtendedProperty;
    }

    [XmlType(Namespace = Ns.Types)]
    public class MessageType : ItemType
    {
    }

    [XmlType(Namespace = Ns.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string ChangeKey;
    }

    [XmlType(Namespace = Ns.Types)]
    public class ExtendedPropertyType
    {
        /// <summary>
        /// The value arrives as text; for a Binary property that is its base64 form, not the bytes.
        /// </summary>
        [XmlElement("Value", typeof(string))]
        public object Item;
    }
}
