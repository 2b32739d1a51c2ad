/*
 * A DepDomainInfo together with its list of DepDomainChange entries.
 */
namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments.Domains;

public class DepDomainAction : DepDomainInfo
{
    public List<DepDomainChange> Actions { get; set; }
}
