/*
 * Pairs a DepDomainActionTypes kind with the new DepDomainInfo.
 */
namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments.Domains;

public class DepDomainChange
{
    public DepDomainActionTypes ActionType { get; set; }
    
    public DepDomainInfo NewInfo { get; set; }
}
