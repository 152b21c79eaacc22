/*
 * Calls the service's job endpoint: a GET reads a job, and a POST saves its state, message and
 * result. Both go through Send, which adds the token header, blocks on the shared HttpClient and
 * parses the body as BaseResponse<JObject>. The HTTP status is never checked, so callers judge
 * success by the response's Code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sphecidae.Core.Entity;
using Sphecidae.Core.Util;
using System.Net.Http;
using System.Text;

namespace Sphecidae.Core.Service
{
    /// <summary>
    /// 分发任务的服务端接口
    /// </summary>
    public static class ContentDistributeService
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// 获取job信息
        /// </summary>
        public static BaseResponse<JObject> GetDistributeJob(string jobId, string token)
        {
            // jobId is appended to the path unescaped.
            return Send(new HttpRequestMessage(HttpMethod.Get, GarmetiaUtil.url("/api/distribute/job/" + jobId)), token);
        }

        /// <summary>
        /// 保存job的状态、消息和执行结果
        /// </summary>
        public static BaseResponse<JObject> SaveDistributeJob(string jobId, string state, string message, JObject result, string token)
        {
            // Gives e.g. {"state":"done","message":"ok","result":{}}; null arguments are written
            // as null.
            string body = JsonConvert.SerializeObject(new { state, message, result });
            return Send(new HttpRequestMessage(HttpMethod.Post, GarmetiaUtil.url("/api/distribute/job/" + jobId))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            }, token);
        }

        private static BaseResponse<JObject> Send(HttpRequestMessage request, string token)
        {
            request.Headers.Add("token", token);
            using (HttpResponseMessage response = client.SendAsync(request).Result)
            {
                return JsonConvert.DeserializeObject<BaseResponse<JObject>>(response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
