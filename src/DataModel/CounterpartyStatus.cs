/*
 * Public counterparty status; names and values 0 to 4 match DhGatewayCounterpartyStatus and
 * ExtCounterpartyStatus.
 */
namespace RalbeRa.Standard.EdmIntegration.DataModel
{
    /// <summary>
    /// Статус контрагента
    /// </summary>
    public enum CounterpartyStatus
    {
        UNKNOWN = 0,
        ACTIVE = 1,
        INVITES_ME = 2,
        INVITED_BY_ME = 3,
        REJECTED = 4
    }
}
