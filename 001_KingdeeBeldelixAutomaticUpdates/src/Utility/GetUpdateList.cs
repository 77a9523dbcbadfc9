/*
 * Asks a remote update service for the available server-side or client-side versions. Each check
 * passes caller parameters, fixed credentials and a method name to WebUtils.DoAppCheckUp,
 * deserializes the JSON reply into ResponseModel, and returns the version list or null. The
 * constructor loads the service URL into a static field, so an instance must be created before
 * either check. The value loaded by the latest construction is shared by all instances.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Kingdee.Beldelix.AutomaticUpdates.Utility
{
    public class GetUpdateList
    {
        /// <summary>
        /// These three constants are sent as app_key and from_node_id, and appsrt is the secret
        /// used to sign each request.
        /// </summary>
        private const string appkey = "YOUR_APP_KEY";
        private const string appsrt = "YOUR_APP_SECRET";
        private const string token = "YOUR_NODE_TOKEN";
        private const string serverApi = "kingdee.app.getvers";
        private const string clientApi = "kingdee.app.getclientvers";

        private const string protocol = "json";
        private static string serverUrl = string.Empty;
        public GetUpdateList()
        {
            // Gets "" if the config key is missing or unreadable, and the later request then fails
            // on the empty URL.
            serverUrl = ConfigHandler.ConfigGetValue("ServiceUrl");
        }

        /// <summary>
        /// Server更新
        /// </summary>
        /// <returns></returns>
        public List<VersionInfo> CheckServerUpdate(IDictionary<string, string> param)
        {

            // Network and HTTP errors are not caught here and propagate to the caller.
            var reqResult = WebUtils.DoAppCheckUp(param, token, serverApi, serverUrl, appkey, appsrt);

            ResponseModel model = JsonConvert.DeserializeObject<ResponseModel>(reqResult);
            if (model != null && model.app_get_vers_response!=null)
            {
                // An error message is only logged. Any versions present in the same reply are
                // still returned.
                if (model.app_get_vers_response.IsError)
                {
                    Plugins.Logs.LogHandler.Log(model.app_get_vers_response.msg);
                }
                if (model.app_get_vers_response.Versions != null)
                    return model.app_get_vers_response.Versions.VersionInfo;
            }
            // Null means no usable reply or no Versions node. An empty list means the service
            // returned none.
            return null;
        }

        /// <summary>
        /// Client更新
        /// </summary>
        /// <returns></returns>
        public List<VersionInfo> CheckClientUpdate(IDictionary<string, string> param)
        {
            // Same flow as CheckServerUpdate, using the client method name instead.
            var reqResult = WebUtils.DoAppCheckUp(param, token, clientApi, serverUrl, appkey, appsrt);
            
            ResponseModel model = JsonConvert.DeserializeObject<ResponseModel>(reqResult);
            if (model != null && model.app_get_vers_response != null)
            {
                if (model.app_get_vers_response.IsError)
                {
                    Plugins.Logs.LogHandler.Log(model.app_get_vers_response.msg);
                }
                if (model.app_get_vers_response.Versions != null)
                    return model.app_get_vers_response.Versions.VersionInfo;
            }
            return null;
        }
    }
}
