using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

public static class DeploymentFileHelper
{
    /// <summary>
    /// A file deployed before files carried "_override" gets the "forbid" that every file gets now.
    /// </summary>
    public static void FixOldDeployedFile(DeploymentFileDto? deploymentFile, bool waitingForEndpoints)
    {
        if (deploymentFile != null)
        {
            deploymentFile._override ??= "forbid";
        }
    }

    /// <summary>
    /// The file as the trackers read it: camel case, nulls left out.
    /// </summary>
    public static string SerializeNew(DeploymentFileDto deploymentFile)
        => JsonConvert.SerializeObject(deploymentFile, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
}
