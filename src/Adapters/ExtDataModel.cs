/*
 * Declares plain data shapes for an external document-exchange interface; none has behavior, so
 * all meaning lies in how the fields nest. ExtDocument roots a tree (docflow, sender title,
 * attachment, signature, timestamps) in which each class is headed by its path, so that comment
 * tells where an instance sits. ExtMessagePatchToPost gathers items to post into one list per
 * kind, and the GenerationRequestV2 and Info types pair ids or a text with signer data. The
 * buyer-title classes at the end are public and carry XmlSerializer attributes, so their property
 * layout fixes the XML they produce and accept.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    // Document
    internal class ExtDocument
    {
        /// <summary>
        /// The nested id pair here and the flat MessageId and EntityId below are separate
        /// properties; nothing in this class keeps them in step.
        /// </summary>
        public ExtDocumentid DocumentId { get; set; }
        public ExtLastevent LastEvent { get; set; }
        public ExtDocumentinfo DocumentInfo { get; set; }
        public ExtDocflow Docflow { get; set; }
        public string MessageId { get; set; }
        public string EntityId { get; set; }
        /// <summary>
        /// Timestamps here are raw long tick counts, while CreationTimestamp near the end is a
        /// DateTime; this class does no conversion between them.
        /// </summary>
        public long CreationTimestampTicks { get; set; }
        public string CounteragentBoxId { get; set; }
        public string DocumentType { get; set; }
        /// <summary>
        /// Typed as object[], so items keep whatever runtime type the deserializer gives them; no
        /// element shape is modeled for this array, nor for SubordinateDocumentIds,
        /// ForwardDocumentEvents, CustomData and LastOuterDocflows.
        /// </summary>
        public object[] InitialDocumentIds { get; set; }
        public object[] SubordinateDocumentIds { get; set; }
        public ExtContent Content { get; set; }
        public string FileName { get; set; }
        public string DocumentDate { get; set; }
        public string DocumentNumber { get; set; }
        /// <summary>
        /// Value-type flags such as IsDeleted, IsTest and IsRead cannot be null, so a value never
        /// set reads as false and cannot be told apart from an explicit false.
        /// </summary>
        public bool IsDeleted { get; set; }
        public string DepartmentId { get; set; }
        public bool IsTest { get; set; }
        public string FromDepartmentId { get; set; }
        public string ToDepartmentId { get; set; }
        public string RevocationStatus { get; set; }
        public long SendTimestampTicks { get; set; }
        public long DeliveryTimestampTicks { get; set; }
        public object[] ForwardDocumentEvents { get; set; }
        public string RoamingNotificationStatus { get; set; }
        public bool HasCustomPrintForm { get; set; }
        public object[] CustomData { get; set; }
        public string DocumentDirection { get; set; }
        public long LastModificationTimestampTicks { get; set; }
        public bool IsEncryptedContent { get; set; }
        public string SenderSignatureStatus { get; set; }
        public bool IsRead { get; set; }
        public bool PacketIsLocked { get; set; }
        public ExtUniversaltransferdocumentmetadata UniversalTransferDocumentMetadata { get; set; }
        public string ProxySignatureStatus { get; set; }
        public string TypeNamedId { get; set; }
        public string Function { get; set; }
        /// <summary>
        /// An int, so an unset workflow id reads as 0.
        /// </summary>
        public int WorkflowId { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Unlike the lists in the posting types, this array has no initializer and stays null
        /// until something sets it.
        /// </summary>
        public ExtMetadata[] Metadata { get; set; }
        public ExtRecipientreceiptmetadata RecipientReceiptMetadata { get; set; }
        public ExtConfirmationmetadata1 ConfirmationMetadata { get; set; }
        public string RecipientResponseStatus { get; set; }
        public ExtAmendmentrequestmetadata AmendmentRequestMetadata { get; set; }
        public string EditingSettingId { get; set; }
        public string LockMode { get; set; }
        public ExtSenderreceiptmetadata SenderReceiptMetadata { get; set; }
        public string Version { get; set; }
        public object[] LastOuterDocflows { get; set; }
        /// <summary>
        /// DocflowStatus appears both here and inside Docflow; the two properties are independent.
        /// </summary>
        public ExtDocflowstatus DocflowStatus { get; set; }
        public string MessageIdGuid { get; set; }
        public string EntityIdGuid { get; set; }
        public System.DateTime CreationTimestamp { get; set; }
    }

    // Document/DocumentId
    internal class ExtDocumentid
    {
        public string MessageId { get; set; }
        public string EntityId { get; set; }
    }

    // Document/LastEvent
    internal class ExtLastevent
    {
        public string EventId { get; set; }
        /// <summary>
        /// Timestamp wraps a single tick count in its own object, a pattern repeated by
        /// ExtCreationtimestamp, ExtDeliveredat, ExtSentat and ExtConfirmedat; reading it goes
        /// through LastEvent.Timestamp.Ticks, and any link in that chain can be null.
        /// </summary>
        public ExtTimestamp Timestamp { get; set; }
    }

    // Document/LastEvent/Timestamp
    internal class ExtTimestamp
    {
        public long Ticks { get; set; }
    }

    // Document/Docflow
    internal class ExtDocflow
    {
        /// <summary>
        /// SenderTitle, Confirmation and RecipientResponse each carry their own IsFinished flag;
        /// this class has no combined one.
        /// </summary>
        public ExtSendertitle SenderTitle { get; set; }
        public ExtConfirmation Confirmation { get; set; }
        public ExtRecipientresponse RecipientResponse { get; set; }
        public ExtResolutionentities ResolutionEntities { get; set; }
        public object[] OuterDocflows { get; set; }
        public object[] OuterDocflowEntities { get; set; }
        public ExtDocflowstatus DocflowStatus { get; set; }
    }

    // Document/Docflow/SenderTitle
    internal class ExtSendertitle
    {
        public bool IsFinished { get; set; }
        /// <summary>
        /// The nesting repeats the name: ExtAttachment.Attachment is an ExtAttachmentContent, so
        /// the display name is reached as SenderTitle.Attachment.Attachment.DisplayFilename.
        /// </summary>
        public ExtAttachment Attachment { get; set; }
        public ExtSentat SentAt { get; set; }
        /// <summary>
        /// Reuses ExtDeliveredat, the same type the signature uses for its own delivery time.
        /// </summary>
        public ExtDeliveredat DeliveredAt { get; set; }
        public string SenderSignatureStatus { get; set; }
    }

    // Document/Docflow/SenderTitle/Attachment
    internal class ExtAttachment
    {
        public ExtAttachmentContent Attachment { get; set; }
        public ExtSignature Signature { get; set; }
        public string ContentTypeId { get; set; }
    }

    // Document/Docflow/SenderTitle/Attachment/Attachment
    internal class ExtAttachmentContent
    {
        public ExtEntity Entity { get; set; }
        public string AttachmentFilename { get; set; }
        public string DisplayFilename { get; set; }
    }

    // Document/Docflow/SenderTitle/Attachment/Signature
    internal class ExtSignature
    {
        /// <summary>
        /// Cms and CadesT have identical field layouts but are separate types, so code written
        /// against one does not accept the other.
        /// </summary>
        public ExtCms Cms { get; set; }
        public ExtCadest CadesT { get; set; }
        public string SignerBoxId { get; set; }
        public string SignerDepartmentId { get; set; }
        /// <summary>
        /// A plain bool, so an unset value reads as false, the same as a signature marked invalid.
        /// </summary>
        public bool IsValid { get; set; }
        public ExtDeliveredat DeliveredAt { get; set; }
    }

    // Document/Docflow/SenderTitle/Attachment/Signature/Cms
    internal class ExtCms
    {
        public string EntityId { get; set; }
        public ExtCreationtimestamp CreationTimestamp { get; set; }
        public ExtContent Content { get; set; }
    }

    // Document/Docflow/SenderTitle/Attachment/Signature/Cms/CreationTimestamp
    internal class ExtCreationtimestamp
    {
        public long Ticks { get; set; }
    }

    // Document/Docflow/SenderTitle/Attachment/Signature/CadesT
    internal class ExtCadest
    {
        public string EntityId { get; set; }
        public ExtCreationtimestamp CreationTimestamp { get; set; }
        public ExtContent Content { get; set; }
    }

    // Document/Docflow/SenderTitle/Attachment/Signature/DeliveredAt
    internal class ExtDeliveredat
    {
        public long Ticks { get; set; }
    }

    // Document/Docflow/SenderTitle/SentAt
    internal class ExtSentat
    {
        public long Ticks { get; set; }
    }

    // Document/Docflow/Confirmation
    internal class ExtConfirmation
    {
        public bool IsFinished { get; set; }
        /// <summary>
        /// ExtConfirmationattachment matches ExtAttachment field for field yet is a separate type,
        /// so a helper taking ExtAttachment cannot take it directly.
        /// </summary>
        public ExtConfirmationattachment ConfirmationAttachment { get; set; }
        public ExtConfirmedat ConfirmedAt { get; set; }
    }

    // Document/Docflow/Confirmation/ConfirmationAttachment
    internal class ExtConfirmationattachment
    {
        /// <summary>
        /// Same shape as the sender title attachment: the file entity and names.
        /// </summary>
        public ExtAttachmentContent Attachment { get; set; }
        public ExtSignature Signature { get; set; }
        public string ContentTypeId { get; set; }
    }

    // Document/Docflow/Confirmation/ConfirmedAt
    internal class ExtConfirmedat
    { 
        public long Ticks { get; set; }
    }

    // Document/Docflow/RecipientResponse
    internal class ExtRecipientresponse
    {
        public bool IsFinished { get; set; }
        /// <summary>
        /// A free string; no enum constrains its values here.
        /// </summary>
        public string ResponseStatus { get; set; }
    }

    // Document/Docflow/ResolutionEntities
    internal class ExtResolutionentities
    {
        public object[] Requests { get; set; }
        public object[] Resolutions { get; set; }
        public object[] ApprovementSignatures { get; set; }
        public object[] SignatureDenials { get; set; }
    }

    // EditPacketRequest
    internal class ExtEditPacketRequest
    {
        public string MessageId { get; set; }
        public string DocumentId { get; set; }
        /// <summary>
        /// Starts as an empty list, so documents can be added without a null check and an untouched
        /// request holds zero documents rather than null.
        /// </summary>
        public List<ExtDocumentEditPacketRequest> AddDocuments { get; set; } = new();
    }

    // DocumentEditPacketRequest
    internal class ExtDocumentEditPacketRequest
    {
        public string MessageId { get; set; }
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public byte[] Content { get; set; }
        /// <summary>
        /// Uses the program's own DataModel.Signature type rather than an Ext shape, so this
        /// request carries an internal model object.
        /// </summary>
        public DataModel.Signature Signature { get; set; }
    }

    internal class ExtMessagePatchToPost
    {
        public string BoxId { get; set; }
        public string MessageId { get; set; }
        /// <summary>
        /// Every list in this class starts empty, so Add never meets null and a patch holds only
        /// the kinds a caller fills; a caller assigning null to a list would undo that.
        /// </summary>
        public List<ExtReceiptAttachment> Receipts { get; set; } = new();
        public List<ExtRequestedSignatureRejection> RequestedSignatureRejections { get; set; } = new();
        public List<ExtCorrectionRequestAttachment> CorrectionRequests { get; set; } = new();
        public List<ExtDocumentSignature> Signatures { get; set; } = new();
        /// <summary>
        /// XmlTorg12BuyerTitles, XmlAcceptanceCertificateBuyerTitles,
        /// UniversalTransferDocumentBuyerTitles and RecipientTitles all hold
        /// ExtRecipientTitleAttachment, so only the chosen list tells these kinds apart.
        /// </summary>
        public List<ExtRecipientTitleAttachment> XmlTorg12BuyerTitles { get; set; } = new();
        public List<ExtRecipientTitleAttachment> XmlAcceptanceCertificateBuyerTitles { get; set; } = new();
        public List<ExtResolutionAttachment> Resolutions { get; set; } = new();
        public List<ExtResolutionRequestAttachment> ResolutionRequests { get; set; } = new();
        public List<ExtResolutionRequestCancellationAttachment> ResolutionRequestCancellations { get; set; } = new();
        public List<ExtResolutionRequestDenialAttachment> ResolutionRequestDenials { get; set; } = new();
        public List<ExtResolutionRequestDenialCancellationAttachment> ResolutionRequestDenialCancellations { get; set; } = new();
        public List<ExtRevocationRequestAttachment> RevocationRequests { get; set; } = new();
        public List<ExtXmlSignatureRejectionAttachment> XmlSignatureRejections { get; set; } = new();
        public List<ExtCustomDataPatch> CustomDataPatches { get; set; } = new();
        public List<ExtResolutionRouteAssignment> ResolutionRouteAssignments { get; set; } = new();
        public List<ExtSignatureVerification> SignatureVerifications { get; set; } = new();
        public List<ExtEditDocumentPacketCommand> EditDocumentPacketCommands { get; set; } = new();
        public List<ExtRecipientTitleAttachment> UniversalTransferDocumentBuyerTitles { get; set; } = new();
        public List<ExtResolutionRouteRemoval> ResolutionRouteRemovals { get; set; } = new();
        public List<ExtRecipientTitleAttachment> RecipientTitles { get; set; } = new();
        public List<ExtEditingPatch> EditingPatches { get; set; } = new();
    }

    // ReceiptAttachment
    internal class ExtReceiptAttachment
    {
        /// <summary>
        /// Receipts, correction requests, recipient titles, revocation requests and XML signature
        /// rejections share this two-field shape: the entity id the item refers to, plus its signed
        /// content.
        /// </summary>
        public string ParentEntityId { get; set; }
        public ExtSignedContent SignedContent { get; set; }
    }

    // CorrectionRequestAttachment
    internal class ExtCorrectionRequestAttachment
    {
        public string ParentEntityId { get; set; }
        public ExtSignedContent SignedContent { get; set; }
    }

    // RecipientTitleAttachment
    internal class ExtRecipientTitleAttachment
    {
        public string ParentEntityId { get; set; }
        public ExtSignedContent SignedContent { get; set; }
    }

    // RevocationRequestAttachment
    internal class ExtRevocationRequestAttachment
    {
        public string ParentEntityId { get; set; }
        public ExtSignedContent SignedContent { get; set; }
    }

    // XmlSignatureRejectionAttachment
    internal class ExtXmlSignatureRejectionAttachment
    {
        public string ParentEntityId { get; set; }
        public ExtSignedContent SignedContent { get; set; }
    }

    // RequestedSignatureRejection
    internal class ExtRequestedSignatureRejection
    {
    }

    // ResolutionAttachment
    internal class ExtResolutionAttachment
    {
    }

    // ResolutionRequestAttachment
    internal class ExtResolutionRequestAttachment
    {
    }

    // ResolutionRequestCancellationAttachment
    internal class ExtResolutionRequestCancellationAttachment
    {
    }

    // ResolutionRequestDenialAttachment
    internal class ExtResolutionRequestDenialAttachment
    {
    }

    // ResolutionRouteAssignment
    internal class ExtResolutionRouteAssignment
    {
    }

    // SignatureVerification
    internal class ExtSignatureVerification
    {
    }

    // ResolutionRouteRemoval
    internal class ExtResolutionRouteRemoval
    {
    }

    // EditingPatch
    internal class ExtEditingPatch
    {
    }

    // SignerDetails
    internal class ExtSignerDetails
    {
        public string Surname { get; set; }
        public string FirstName { get; set; }
        public string Patronymic { get; set; }
        public string JobTitle { get; set; }
        public string Inn { get; set; }
        public string SoleProprietorRegistrationCertificate { get; set; }
    }

    // ResolutionRequestInfo
    internal class ExtResolutionRequestInfo
    {
        public string Author { get; set; }
        public ExtResolutionTarget Target { get; set; }
        public string ResolvedWith { get; set; }
        /// <summary>
        /// Initialised explicitly to UnknownResolutionRequestType, so a request whose type is never
        /// set reports that member.
        /// </summary>
        public ExtResolutionRequestType RequestType { get; set; } = ExtResolutionRequestType.UnknownResolutionRequestType;
        /// <summary>
        /// Starts empty, so Actions can be enumerated without a null check.
        /// </summary>
        public List<ExtResolutionAction> Actions { get; set; } = new();
    }

    // ResolutionTarget
    internal class ExtResolutionTarget
    {
        /// <summary>
        /// Target carries both names and ids for department and user; the class requires none of
        /// the four to be set.
        /// </summary>
        public string Department { get; set; }
        public string DepartmentId { get; set; }
        public string User { get; set; }
        public string UserId { get; set; }
    }

    // ResolutionInfo
    internal class ExtResolutionInfo
    {
        public string Author { get; set; }
        public string InitialRequestId { get; set; }
        /// <summary>
        /// Initialised to UnknownResolutionType, the same pattern as RequestType in
        /// ExtResolutionRequestInfo.
        /// </summary>
        public ExtResolutionType ResolutionType { get; set; } = ExtResolutionType.UnknownResolutionType;
    }

    internal class ExtCustomDataPatch
    {
        public string ParentEntityId { get; set; }
        /// <summary>
        /// Operation uses ExtCustomDataPatchOperation, while Key and Value are plain strings;
        /// ParentEntityId names the entity the patch targets.
        /// </summary>
        public ExtCustomDataPatchOperation Operation { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
    
    // ResolutionRequestDenialInfo
    internal class ExtResolutionRequestDenialInfo
    {
        public string Author { get; set; }
        public string InitialRequestId { get; set; }
    }

    // ResolutionRequestDenialCancellationAttachment
    internal class ExtResolutionRequestDenialCancellationAttachment
    {
        /// <summary>
        /// Unlike the other attachment types, this one carries only the id of the denial it refers
        /// to, with no signed content.
        /// </summary>
        public string InitialResolutionRequestDenialId { get; set; }
    }

    // SignedContent
    internal class ExtSignedContent
    {
        /// <summary>
        /// Content and Signature are separate byte arrays; nothing here ties their lengths or
        /// formats together, and either may be null.
        /// </summary>
        public byte[] Content { get; set; }
        public byte[] Signature { get; set; }
        public string NameOnShelf { get; set; }
        public bool SignWithTestSignature { get; set; }
        public string SignatureNameOnShelf { get; set; }
        /// <summary>
        /// PowerOfAttorney has no initializer, so it stays null unless set.
        /// </summary>
        public ExtPowerOfAttorneyToPost PowerOfAttorney { get; set; }
    }

    internal class ExtEditDocumentPacketCommand
    {
        public string DocumentId { get; set; }
        /// <summary>
        /// Both lists start empty and hold ExtDocumentId, which differs in letter case from
        /// ExtDocumentid above and is therefore a distinct type in C#.
        /// </summary>
        public List<ExtDocumentId> AddDocumentsToPacket { get; set; } = new();
        public List<ExtDocumentId> RemoveDocumentsFromPacket { get; set; } = new();
    }

    // DocumentSignature
    internal class ExtDocumentSignature
    {
        public string ParentEntityId { get; set; }
        /// <summary>
        /// Unlike ExtSignedContent, this carries only signature bytes, with no content bytes of its
        /// own, tied to the entity named by ParentEntityId.
        /// </summary>
        public byte[] Signature { get; set; }
        public bool SignWithTestSignature { get; set; }
        public bool IsApprovementSignature { get; set; }
        public string SignatureNameOnShelf { get; set; }
        public string PatchedContentId { get; set; }
        public ExtPowerOfAttorneyToPost PowerOfAttorney { get; set; }
        /// <summary>
        /// Starts empty, so each signature holds no labels unless some are added.
        /// </summary>
        public List<string> Labels { get; set; } = new();
    }

    // PowerOfAttorneyToPost
    internal class ExtPowerOfAttorneyToPost
    {
        /// <summary>
        /// FullId identifies a power of attorney by registration number and IssuerInn, Content
        /// carries it as content plus signature, and UseDefault is a separate flag; the class
        /// enforces no choice among them.
        /// </summary>
        public ExtPowerOfAttorneyFullId FullId { get; set; }
        public bool UseDefault { get; set; }
        public ExtPowerOfAttorneySignedContent Content { get; set; }
        public bool SendAsFile { get; set; }
    }
        
    internal class ExtPowerOfAttorneyFullId
    {
        public string RegistrationNumber { get; set; }
        public string IssuerInn { get; set; }
    }

    // PowerOfAttorneySignedContent
    internal class ExtPowerOfAttorneySignedContent
    {
        /// <summary>
        /// Both parts use ExtContent rather than byte arrays, unlike ExtSignedContent.
        /// </summary>
        public ExtContent Content { get; set; }
        public ExtContent Signature { get; set; }
    }

    // UnsignedContent
    internal class ExtUnsignedContent
    {
        public byte[] Content { get; set; }
        public string NameOnShelf { get; set; }
    }

    // ReceiptGenerationRequestV2
    internal class ExtReceiptGenerationRequestV2
    {
        /// <summary>
        /// The receipt, correction-request and signature-rejection generation requests share
        /// MessageId, AttachmentId and SignerContent; the latter two add ErrorMessage.
        /// </summary>
        public string MessageId { get; set; }
        public string AttachmentId { get; set; }
        public byte[] SignerContent { get; set; }
    }

    // Signer
    internal class ExtSigner
    {
        public byte[] SignerCertificate { get; set; }
        public ExtSignerDetails SignerDetails { get; set; }
        /// <summary>
        /// Certificate bytes, a thumbprint and ExtSignerDetails sit side by side; nothing here
        /// requires any particular one to be set.
        /// </summary>
        public string SignerCertificateThumbprint { get; set; }
    }

    // InvoiceCorrectionRequestGenerationRequestV2
    internal class ExtInvoiceCorrectionRequestGenerationRequestV2
    {
        public string ErrorMessage { get; set; }
        public string MessageId { get; set; }
        public string AttachmentId { get; set; }
        public byte[] SignerContent { get; set; }
    }

    // SignatureRejectionGenerationRequestV2
    internal class ExtSignatureRejectionGenerationRequestV2
    {
        public string ErrorMessage { get; set; }
        public string MessageId { get; set; }
        public string AttachmentId { get; set; }
        public byte[] SignerContent { get; set; }
    }

    // InvoiceCorrectionRequestInfo
    internal class ExtInvoiceCorrectionRequestInfo
    {
        public string ErrorMessage { get; set; }
        /// <summary>
        /// The correction-request, signature-rejection and revocation info types each pair one text
        /// field with an ExtSigner; only the revocation type names that field Comment.
        /// </summary>
        public ExtSigner Signer { get; set; }
    }

    // SignatureRejectionInfo
    internal class ExtSignatureRejectionInfo
    {
        public string ErrorMessage { get; set; }
        public ExtSigner Signer { get; set; }
    }

    // RevocationRequestInfo
    internal class ExtRevocationRequestInfo
    {
        public string Comment { get; set; }
        public ExtSigner Signer { get; set; }
    }

    /// <summary>
    /// XmlRoot fixes the root element name to UniversalTransferDocumentBuyerTitle with no
    /// namespace, whatever the class is called; this class and its nested types are public because
    /// XmlSerializer handles only public types.
    /// </summary>
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "UniversalTransferDocumentBuyerTitle")]
    public class ExtUniversalTransferDocumentBuyerTitle
    {
        /// <summary>
        /// Properties without XmlAttribute, such as Signers and ContentOperCode, serialize as child
        /// elements named after the property; the rest become attributes on the root element.
        /// </summary>
        public ExtUniversalTransferDocumentBuyerTitleSigners Signers { get; set; }

        public ExtUniversalTransferDocumentBuyerTitleContentOperCode ContentOperCode { get; set; }

        [XmlAttribute()]
        public string DocumentCreator { get; set; }

        [XmlAttribute()]
        public string DocumentCreatorBase { get; set; }

        [XmlAttribute()]
        public string OperationContent { get; set; }

        /// <summary>
        /// A string written as is, so the date format is whatever the caller puts in.
        /// </summary>
        [XmlAttribute()]
        public string AcceptanceDate { get; set; }
    }

    public class ExtUniversalTransferDocumentBuyerTitleSigners
    {
        /// <summary>
        /// Holds a single SignerDetails element; this shape has no room for a second signer.
        /// </summary>
        public ExtUniversalTransferDocumentBuyerTitleSignersSignerDetails SignerDetails { get; set; }
    }

    public class ExtUniversalTransferDocumentBuyerTitleSignersSignerDetails
    {
        [XmlAttribute()]
        public string LastName { get; set; }

        [XmlAttribute()]
        public string FirstName { get; set; }

        [XmlAttribute()]
        public string MiddleName { get; set; }

        [XmlAttribute()]
        public string Position { get; set; }

        /// <summary>
        /// A ulong, so leading zeros are lost (text 0123456789 parses to 123456789) and an unset
        /// Inn is written as Inn="0"; XmlSerializer always writes value-type attributes, whereas
        /// null string attributes such as MiddleName are left out.
        /// </summary>
        [XmlAttribute()]
        public ulong Inn { get; set; }

        /// <summary>
        /// SignerType, SignerPowers and SignerStatus are bytes, so each takes 0 to 255, and an
        /// attribute value outside that range makes deserialization fail.
        /// </summary>
        [XmlAttribute()]
        public byte SignerType { get; set; }

        [XmlAttribute()]
        public string SignerOrganizationName { get; set; }

        [XmlAttribute()]
        public string SignerPowersBase{ get; set; }

        [XmlAttribute()]
        public byte SignerPowers { get; set; }

        [XmlAttribute()]
        public byte SignerStatus { get; set; }
    }

    public class ExtUniversalTransferDocumentBuyerTitleContentOperCode
    {
        /// <summary>
        /// Also a byte and always written, so an unset code appears as TotalCode="0".
        /// </summary>
        [XmlAttribute()]
        public byte TotalCode { get; set; }
    }

    /// <summary>
    /// Root element named UniversalCorrectionDocumentBuyerTitle; unlike the transfer title, it has
    /// no ContentOperCode child.
    /// </summary>
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "UniversalCorrectionDocumentBuyerTitle")]
    public class ExtUniversalCorrectionDocumentBuyerTitle
    {
        public ExtUniversalCorrectionDocumentBuyerTitleSigners Signers { get; set; }

        [XmlAttribute()]
        public string DocumentCreator { get; set; }

        [XmlAttribute()]
        public string DocumentCreatorBase { get; set; }

        [XmlAttribute()]
        public string OperationContent { get; set; }

        [XmlAttribute()]
        public string AcceptanceDate { get; set; }
    }

    public class ExtUniversalCorrectionDocumentBuyerTitleSigners
    {
        public ExtUniversalCorrectionDocumentBuyerTitleSignersSignerDetails SignerDetails { get; set; }
    }

    public class ExtUniversalCorrectionDocumentBuyerTitleSignersSignerDetails
    {
        [XmlAttribute()]
        public string LastName { get; set; }

        [XmlAttribute()]
        public string FirstName { get; set; }

        [XmlAttribute]
        public string MiddleName { get; set; }

        [XmlAttribute()]
        public string Position { get; set; }

        /// <summary>
        /// Same ulong Inn as the transfer title, with the same loss of leading zeros and the same
        /// written 0 when unset.
        /// </summary>
        [XmlAttribute()]
        public ulong Inn { get; set; }

        [XmlAttribute()]
        public byte SignerType { get; set; }

        [XmlAttribute()]
        public string SignerOrganizationName { get; set; }

        [XmlAttribute()]
        public string SignerPowersBase { get; set; }

        /// <summary>
        /// SignerStatus is declared before SignerPowers here, the reverse of the transfer title;
        /// XmlSerializer writes attributes in declaration order, which XML treats as insignificant.
        /// </summary>
        [XmlAttribute()]
        public byte SignerStatus { get; set; }

        [XmlAttribute()]
        public byte SignerPowers { get; set; }
    }

}
