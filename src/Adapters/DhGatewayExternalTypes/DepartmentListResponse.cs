/*
 * A department list with an optional total count; each department splits into system data (ids,
 * parent id, routingKpp flag) and business data (names, kpp).
 */
using System.Collections.Generic;

namespace RalbeRa.Standard.EdmIntegration.Adapters.DhGatewayExternalTypes
{
    internal sealed class DepartmentListResponse
    {
        public List<DepartmentResponse> departments { get; set; }
        public int? totalCount { get; set; }
    }

    internal sealed class DepartmentResponse
    {
        public DepartmentResponseSystem system { get; set; }
        public DepartmentResponseBusiness business { get; set; }
    }

    internal sealed class DepartmentResponseSystem
    {
        public string departmentId { get; set; }
        public string parentId { get; set; }
        public bool? routingKpp { get; set; }
    }

    internal sealed class DepartmentResponseBusiness
    {
        public string fullName { get; set; }
        public string shortName { get; set; }
        public string kpp { get; set; }
    }
}
