/*
 * Decides whether a new build identifier counts as newer: when both strings parse as integers the
 * comparison is numeric ("120" beats "119", "119" does not beat "120"), otherwise any difference
 * counts as newer.
 */
namespace Docker.Core.UpdateDownloader
{
    public class BuildComparer
    {
        public bool IsVersionSuperior(string existingVer, string newVer)
        {
            if (int.TryParse(newVer, out var newBuildNum) &&
                int.TryParse(existingVer, out var existingBuildNum))
            {
                return newBuildNum > existingBuildNum;
            }
            return existingVer != newVer;
        }
    }
}
