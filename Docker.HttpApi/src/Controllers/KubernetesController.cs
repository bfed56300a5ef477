/*
 * Serves Kubernetes state to clients. GET combines the stored status code from the state service
 * with the enabled flag from the loaded settings. POST stores a status looked up by its code.
 * Other endpoints enable, disable or reset Kubernetes through the state service, and one hands a
 * locked kubectl path to the notifier. KubernetesStateRequest serves as both the POST body and the
 * GET reply.
 */
using Docker.ApiServices.Kubernetes;
using Docker.Core;
using System.IO;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace Docker.HttpApi.Controllers
{
    public class KubernetesController : ApiController
    {
        private readonly IKubernetesState _kubernetesState;
        private readonly IKubectlLockedNotifier _kubectlLockedNotifier;
        private readonly ISettingsLoader _settingsLoader;

        public KubernetesController(IKubectlLockedNotifier kubectlLockedNotifier, IKubernetesState kubernetesState, ISettingsLoader settingsLoader)
        {
            _kubectlLockedNotifier = kubectlLockedNotifier;
            _kubernetesState = kubernetesState;
            _settingsLoader = settingsLoader;
        }

        [HttpGet]
        [Route("kubernetes")]
        public IHttpActionResult GetStoredState()
        {
            var settings = _settingsLoader.Get();
            // State is the Code of the stored status, the same kind of code that StoreKubeState
            // turns back into a status with ByCode.
            var response = new KubernetesStateRequest()
            {
                State = _kubernetesState.GetCurrentStoredState().Code,
                Enabled = settings.KubernetesEnabled
            };
            return Ok(response);
        }

        [HttpPost]
        [Route("kubernetes")]
        public IHttpActionResult StoreKubeState(KubernetesStateRequest request)
        {
            // The code is converted with KubernetesStatus.ByCode, and any Enabled value in the
            // body is ignored here.
            _kubernetesState.StoreCurrentState(KubernetesStatus.ByCode(request.State));
            return Ok();
        }

        [HttpPost]
        [Route("kubernetes/kubectl-locked")]
        public IHttpActionResult PostKubectlLocked(KubernetesLockedRequest state)
        { 
            // The notifier runs on a thread-pool task, so the reply is 200 at once without waiting
            // for the user's answer, and an exception thrown there is not seen by this request.
            Task.Run(() =>
            {
                _kubectlLockedNotifier.AskUserPermissionToDeleteKubectl(state.Path);
            });
            return Ok();
        }

        [HttpPost]
        [Route("kubernetes/enable")]
        public IHttpActionResult EnableKubernetes()
        {
            // true enables and false disables; both endpoints reply 200 after the call returns.
            _kubernetesState.ChangeState(true);
            return Ok();
        }

        [HttpPost]
        [Route("kubernetes/disable")]
        public IHttpActionResult DisableKubernetes()
        {
            _kubernetesState.ChangeState(false);
            return Ok();
        }
        
        [HttpPost]
        [Route("kubernetes/reset")]
        public IHttpActionResult ResetKubernetes()
        {
            _kubernetesState.ResetKubernetes();
            return Ok();
        }
    }

    public class KubernetesStateRequest
    {
        [JsonProperty("state", Required = Required.Always)]
        public string State { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }

    public class KubernetesLockedRequest
    {
        [JsonProperty("path", Required = Required.Always)]
        public string Path { get; set; }
    }
}
