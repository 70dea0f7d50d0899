namespace RalbeRa.Standard.EdmIntegration.Adapters
{
    /// <summary>
    /// Value 4 is not defined, so casting 4 to this type gives an unnamed value.
    /// </summary>
    internal enum ExtCounteragentStatus
    {
        UnknownCounteragentStatus = 0,//Неизвестен
        IsMyCounteragent = 1,//Контрагент
        InvitesMe = 2,//Приглашение
        IsInvitedByMe = 3,//Приглашен мной
        RejectsMe = 5,//Отказ
        IsRejectedByMe = 6,//Отказался
        NotInCounteragentList = 7,//Нет в списке контрагентов
    }

    /// <summary>
    /// Same names and values as CounterpartyStatus and DhGatewayCounterpartyStatus, so a cast by
    /// value keeps the name.
    /// </summary>
    internal enum ExtCounterpartyStatus
    {
        UNKNOWN = 0,
        ACTIVE = 1,
        INVITES_ME = 2,
        INVITED_BY_ME = 3,
        REJECTED = 4
    }

    /// <summary>
    /// Operator attachment types, parsed by name from AttachmentType and DocumentType strings.
    /// </summary>
    internal enum ExtAttachmentType
    {
        UnknownAttachmentType,
        Nonformalized,
        XmlTorg12,
        XmlTorg12BuyerTitle,
        Torg12,
        Torg13,
        UniversalCorrectionDocument,
        UniversalCorrectionDocumentBuyerTitle,
        UniversalCorrectionDocumentRevision,
        UniversalTransferDocument,
        UniversalTransferDocumentBuyerTitle,
        UniversalTransferDocumentRevision,
        XmlAcceptanceCertificate,
        XmlAcceptanceCertificateBuyerTitle,
        AcceptanceCertificate,
        ReconciliationAct,
        Invoice,
        InvoiceRevision,
        InvoiceCorrection,
        InvoiceCorrectionRevision,
        Contract,
        SupplementaryAgreement,
        ProformaInvoice,
        PriceList,
        PriceListAgreement,
        CertificateRegistry,
        ServiceDetails,
        Receipt,
        InvoiceConfirmation,
        SignatureRequestRejection,
        SignatureVerificationReport,
        AttachmentComment,
        RevocationRequest,
        XmlSignatureRejection,
        DeliveryFailureNotification,
        PowerOfAttorney,
        PowerOfAttorneyStatus,
        InvoiceCorrectionRequest,
        TrustConnectionRequest,
    }

    internal enum ExtCustomDataPatchOperation
    {
        Set = 0,
        Remove = 1,
    }

    /// <summary>
    /// Same values as DocumentDirection and DhGatewayDocumentDirection, though the member names
    /// differ.
    /// </summary>
    internal enum ExtDocumentDirection
    {
        UnknownDocumentDirection = 0,//Неизвестно
        Inbound = 1,//Входящий
        Outbound = 2,//Исходящий
        Internal = 3,//Внутренний
    }

    internal enum ExtEntityType
    {
        UnknownEntityType = 0,//Неизвестен
        Attachment = 1,//Вложение
        Signature = 2,//Подпись
    }

    internal enum ExtRecipientResponseStatus
    {
        RecipientResponseStatusUnknown = 0,//Неизвестен
        RecipientResponseStatusNotAcceptable = 1,//Неподтверждаемый
        WaitingForRecipientSignature = 2,//Ожидается подпись получателя
        WithRecipientSignature = 3,//С подписью получателя
        RecipientSignatureRequestRejected = 4,//Отказ от подписи получателя
        InvalidRecipientSignature = 5,//Некорректная подпись получателя
        WithRecipientPartiallySignature = 6,//С частичной подписью получателя
    }

    internal enum ExtResolutionAction
    {
        UnknownAction = 0,
        ApproveAction = 1,
        DisapproveAction = 2,
        SignWithApprovementSignature = 3,
        SignWithPrimarySignature = 4,
        DenySignatureRequest = 5,
        RejectSigning = 6,
    }

    internal enum ExtResolutionRequestType
    {
        /// <summary>
        /// Unknown is -1 here, so default(ExtResolutionRequestType), which is 0, is
        /// ApprovementRequest, not unknown.
        /// </summary>
        UnknownResolutionRequestType = -1,
        ApprovementRequest = 0,
        SignatureRequest = 1,
        ApprovementSignatureRequest = 2,
        Custom = 3
    }

    /// <summary>
    /// default(ExtResolutionType) is UndefinedResolutionType. The "unknown" case is 3, not 0.
    /// </summary>
    internal enum ExtResolutionType
    {
        UndefinedResolutionType = 0, //Нестандартные резолюции не поддерживаются
        Approve = 1, //Согласовать
        Disapprove = 2, //Отказать
        UnknownResolutionType = 3 //Неизвестно какая резолюция была в действительности
    }

    /// <summary>
    /// No member is 0, so default(ExtSignerBuyerTitlePowers) has no name.
    /// </summary>
    public enum ExtSignerBuyerTitlePowers
    {
        /// <summary>Лицо совершившее операцию</summary>
        PersonMadeOperation = 1,
        /// <summary>Лицо совершившее операцию и лицо выписавшее счет-фактуру</summary>
        MadeAndSignOperation = 2,
        /// <summary>Лицо оформившее факт хозяйственной жизни</summary>
        PersonDocumentedOperation = 3,
    }

    /// <summary>
    /// Values are sparse (0, 3, 6, 29). Only these numbers cast to a named member.
    /// </summary>
    public enum ExtSignerCorrectionSignerPowers
    {
        /// <summary>Лицо, выписавшее счет-фактуру</summary>
        InvoiceSigner = 0,
        /// <summary>Лицо оформившие факт хозяйственной жизни</summary>
        PersonDocumentedOperation = 3,
        /// <summary>Лицо совершившее операцию и лицо выписавшее счет-фактуру</summary>
        ResponsibleForOperationAndSignerForInvoice = 6,
        /// <summary>Другое лицо/Передано по доверенности</summary>
        Other = 29,
    }

    /// <summary>
    /// Values start at 3, so 0, 1 and 2 have no name.
    /// </summary>
    public enum ExtSignerStatus
    {
        /// <summary>Сотрудник другой организации</summary>
        OtherOrganizationEmployee = 3,
        /// <summary>Уполномоченное лицо</summary>
        AuthorizedPerson = 4,
        /// <summary>Работник покупателя</summary>
        BuyerEmployee = 5,
        /// <summary>Работник покупателя, ответственный за оформление</summary>
        InformationCreatorBuyerEmployee = 6,
    }

    /// <summary>
    /// No member is 0, so an unset value has no name.
    /// </summary>
    public enum ExtSignerType
    {
        /// <summary>Юридическое лицо</summary>
        LegalEntity = 1,
        /// <summary>Индивидуальный предприниматель</summary>
        IndividualEntity = 2,
        /// <summary>Физическое лицо</summary>
        PhysicalPerson = 3,
    }

    /// <summary>
    /// No member is 0, so an unset value has no name.
    /// </summary>
    public enum ExtUniversalTransferDocumentBuyerTitleContentOperCodeTotalCode
    {
        /// <summary>Принят без претензий к качеству и комплектности товаров (работ, услуг, имущественных прав)</summary>
        Accepted = 1,
        /// <summary>Принят с претензией к качеству и (или) комплектности товаров (работ, услуг, имущественных прав)</summary>
        AcceptedWithDiscrepancies = 2,
        /// <summary>Возвращен</summary>
        NotAccepted = 3,
    }
}
