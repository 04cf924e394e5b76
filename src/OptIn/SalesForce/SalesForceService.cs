/*
 * Submits an opt-in to a remote HTTP service and reports the outcome as an IOptInResult. SendAsync
 * wraps the converted user record in a request body with a new message id. It serializes that body
 * to JSON and posts it to the configured URL, with the configured token in a header. Once the send
 * starts, failures are turned into results rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VelmeVex.OptIn.SalesForce
{
    internal sealed class SalesForceService : IOptInService
    {
        private readonly ISalesForceConfigurationProvider configurationProvider;
        private readonly IOptInToUserInformationConverter optInToUserInformationConverter;
        private readonly IOptInResultFactory resultFactory;

        public SalesForceService(ISalesForceConfigurationProvider configurationProvider,
            IOptInToUserInformationConverter optInToUserInformationConverter, 
            IOptInResultFactory resultFactory)
        {
            this.configurationProvider = configurationProvider;
            this.optInToUserInformationConverter = optInToUserInformationConverter;
            this.resultFactory = resultFactory;
        }

        private UserInformationRequestFormat PrepareRequestBody(IOptIn optIn)
        {
            UserInformation userInformation = this.optInToUserInformationConverter.convert(optIn);

            return new UserInformationRequestFormat
            {
                MessageGuid = Guid.NewGuid().ToString(),
                Submission = new List<UserInformation>() { userInformation }
            };
        }

        public async Task<IOptInResult> SendAsync(IOptIn opt)
        {
            using (HttpClient client = new HttpClient())
            {
                StringContent jsonContent = new StringContent(JsonConvert.SerializeObject(PrepareRequestBody(opt)), Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(HttpMethod.Post, configurationProvider.Url);
                request.Headers.Add("Cache-Control", "no-cache");
                request.Headers.Add("SecurityToken", configurationProvider.AuthToken);
                request.Content = jsonContent;

                try
                {
                    HttpResponseMessage httpResponse = await client.SendAsync(request);
                    // Only 200 counts as success; any other status, including other 2xx codes such
                    // as 204, is reported as an unavailable service.
                    var isSuccessful = (httpResponse.StatusCode == HttpStatusCode.OK);

                    if (isSuccessful)
                    {
                        return resultFactory.Create(isSuccessful);
                    }
                    else
                    {
                        return resultFactory.Create(isSuccessful, "Remote service is not available.");
                    }
                }
                catch (HttpRequestException)
                {
                    // Network-level failures such as connection errors arrive as
                    // HttpRequestException and get a connectivity message.
                    return resultFactory.Create(false, "Internet connection is not available.");
                }
                catch (Exception ex)
                {
                    // Anything else, including a timeout surfacing as a cancellation, returns the
                    // exception's own message as the error.
                    return resultFactory.Create(false, ex.Message);
                }
            }
        }
    }
}
