/*
 * Reports the installed edition as read from component versions.
 */
namespace Docker.Core {
  public class Edition : IEdition {
    public static readonly string EnterpriseEdition = "enterprise";
    private readonly IComponentVersions _componentVersions;

    public Edition(IComponentVersions componentVersions) {
      _componentVersions = componentVersions;
    }

    public string GetEdition() {
      return _componentVersions.Edition;
    }

    public bool IsEnterprise() {
      // The comparison is exact and case-sensitive; an empty edition from a failed load reads as
      // non-enterprise.
      return _componentVersions.Edition == EnterpriseEdition;
    }
  }
}
