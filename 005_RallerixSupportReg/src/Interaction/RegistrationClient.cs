/*
 * Each public XAsync method wraps one Send call in a lambda that RunAsync runs on a pool thread.
 * The lambda turns Send's response and any caught exception into the matching completed-event
 * args, with the request as user state, and RunAsync posts them back so Raise invokes the event.
 * IsDeviceRegistered skips that path and calls Send on the caller's thread. Send is generic over
 * the message type the answer is read as and the response picked out of it, so every endpoint
 * shares one POST, read and fallback sequence.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using DdsBase.Portable;
using Logger.Core;
using Newtonsoft.Json;
using Rallerix.SupportReg.Json;

namespace Rallerix.SupportReg.Interaction
{
    /// <summary>
    /// Real is the only value; the chosen id is stored by the client and appears only in Send's
    /// failure log.
    /// </summary>
    internal enum RegistrationClientImpId
    {
        Real
    }

    /// <summary>
    /// Calls the registration service: each request is POSTed as JSON to its endpoint, built by
    /// DdsBase (the DDSBase setting or the endpoint's override key points it at another server),
    /// and the answer is read from the matching Json/*ResponseMessage. Every call completes with a
    /// response; when the service can't be reached or its answer can't be read, the response code
    /// is ResponseCode.NONE. XAsync completions are raised on the caller's synchronization context.
    /// </summary>
    internal class RegistrationClient
    {
        private const string ServiceRoot = "http://dds.registration.example/registration/";
        private const string DdsKey = "";

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly RegistrationClientImpId _impId;

        public RegistrationClient(RegistrationClientImpId impId)
        {
            _impId = impId;
        }

        /// <summary>
        /// The handler list is read when the posted completion runs, not when the call starts, so a
        /// handler attached between the call and its completion still runs.
        /// </summary>
        public event EventHandler<RegisterCustomerAsyncCompletedEventArgs> RegisterCustomerCompleted;
        public event EventHandler<RegisterDeviceAsyncCompletedEventArgs> RegisterDeviceCompleted;
        public event EventHandler<UpdateDeviceAsyncCompletedEventArgs> UpdateDeviceCompleted;
        public event EventHandler<SignInAsyncCompletedEventArgs> SignInCompleted;
        public event EventHandler<ForgotPasswordAsyncCompletedEventArgs> ForgotPasswordCompleted;
        public event EventHandler<IsDeviceRegisteredAsyncCompletedEventArgs> IsDeviceRegisteredCompleted;

        public void RegisterCustomerAsync(RegisterCustomerRequest request)
        {
            RunAsync(request, () =>
            {
                Exception error;
                RegisterCustomerResponse response = Send<RegisterCustomerResponseMessage, RegisterCustomerResponse>(
                    "registerCustomer.php", "DDSRegisterCustomerOverride", request, m => m.response, out error);
                // Canceled is always false and the user state is the request, so a handler can
                // match a completion to the call that started it; Error is set only when Send
                // caught an exception.
                return new RegisterCustomerAsyncCompletedEventArgs(response, error, false, request);
            }, e => Raise(RegisterCustomerCompleted, e));
        }

        public void RegisterDeviceAsync(RegisterDeviceRequest request)
        {
            RunAsync(request, () =>
            {
                Exception error;
                RegisterDeviceResponse response = Send<RegisterDeviceResponseMessage, RegisterDeviceResponse>(
                    "registerDevice.php", "DDSRegisterDeviceOverride", request, m => m.response, out error);
                return new RegisterDeviceAsyncCompletedEventArgs(response, error, false, request);
            }, e => Raise(RegisterDeviceCompleted, e));
        }

        public void UpdateDeviceAsync(UpdateDeviceRequest request)
        {
            RunAsync(request, () =>
            {
                Exception error;
                UpdateDeviceResponse response = Send<UpdateDeviceResponseMessage, UpdateDeviceResponse>(
                    "updateDevice.php", "DDSUpdateDeviceOverride", request, m => m.response, out error);
                return new UpdateDeviceAsyncCompletedEventArgs(response, error, false, request);
            }, e => Raise(UpdateDeviceCompleted, e));
        }

        public void SignInAsync(SignInRequest request)
        {
            RunAsync(request, () =>
            {
                Exception error;
                SignInResponse response = Send<SignInResponseMessage, SignInResponse>(
                    "signIn.php", "DDSSignInOverride", request, m => m.response, out error);
                return new SignInAsyncCompletedEventArgs(response, error, false, request);
            }, e => Raise(SignInCompleted, e));
        }

        public void ForgotPasswordAsync(ForgotPasswordRequest request)
        {
            RunAsync(request, () =>
            {
                Exception error;
                ForgotPasswordResponse response = Send<ForgotPasswordResponseMessage, ForgotPasswordResponse>(
                    "forgotPassword.php", "DDSForgotPasswordOverride", request, m => m.response, out error);
                return new ForgotPasswordAsyncCompletedEventArgs(response, error, false, request);
            }, e => Raise(ForgotPasswordCompleted, e));
        }

        public void IsDeviceRegisteredAsync(IsDeviceRegisteredRequest request)
        {
            RunAsync(request, () =>
            {
                Exception error;
                // Shares SendIsDeviceRegistered with the synchronous IsDeviceRegistered, so both
                // use the same endpoint and override key.
                IsDeviceRegisteredResponse response = SendIsDeviceRegistered(request, out error);
                return new IsDeviceRegisteredAsyncCompletedEventArgs(response, error, false, request);
            }, e => Raise(IsDeviceRegisteredCompleted, e));
        }

        /// <summary>
        /// Blocks the calling thread for the whole HTTP round trip and drops the exception, so a
        /// failure shows only as Code NONE.
        /// </summary>
        public IsDeviceRegisteredEventArgs IsDeviceRegistered(IsDeviceRegisteredRequest request)
        {
            Exception error;
            IsDeviceRegisteredResponse response = SendIsDeviceRegistered(request, out error);
            // Send never returns null, so reading response.Code here and Registered in the args
            // constructor cannot meet a null response.
            return new IsDeviceRegisteredEventArgs(response.Code, response);
        }

        private IsDeviceRegisteredResponse SendIsDeviceRegistered(IsDeviceRegisteredRequest request, out Exception error)
        {
            return Send<IsDeviceRegisteredResponseMessage, IsDeviceRegisteredResponse>(
                "isDeviceRegistered.php", "DDSIsDeviceRegisteredOverride", request, m => m.response, out error);
        }

        /// <summary>
        /// Runs the call on a pool thread and raises its completion through an AsyncOperation
        /// created now, so on the synchronization context of the caller.
        /// </summary>
        private static void RunAsync<TArgs>(object request, Func<TArgs> call, Action<TArgs> raise)
        {
            // Must run on the caller's thread before the work is queued, because CreateOperation
            // captures the current synchronization context now; on a thread without one,
            // completions are posted to the thread pool.
            AsyncOperation operation = AsyncOperationManager.CreateOperation(request);
            ThreadPool.QueueUserWorkItem(state =>
            {
                TArgs args = call();
                // PostOperationCompleted marshals the args to the captured context and ends the
                // operation, so each AsyncOperation serves exactly one completion.
                operation.PostOperationCompleted(completed => raise((TArgs)completed), args);
            });
        }

        private void Raise<TArgs>(EventHandler<TArgs> handler, TArgs args)
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// TMessage is the shape the answer body is read as and responseOf picks the TResponse out
        /// of it; the new() constraint lets the fallback be built with Code NONE.
        /// </summary>
        private TResponse Send<TMessage, TResponse>(string endpoint, string overrideKey, object request,
            Func<TMessage, TResponse> responseOf, out Exception error) where TResponse : ResponseBase, new()
        {
            // Stays null when the service answered without a response, so callers then see Code
            // NONE with no Error.
            error = null;
            try
            {
                HttpWebRequest webRequest = ((IDdsProvider)new DdsProvider()).GetDdsBase()
                    .CreateRequest(new Uri(ServiceRoot + endpoint), overrideKey, DdsKey);

                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
                // Taken from the encoded byte count and set before the request stream is opened,
                // since HttpWebRequest refuses a change once the stream is obtained. A
                // 40-character ASCII body is 40 bytes, but each non-ASCII character adds bytes,
                // hence the array length, not the string length.
                webRequest.ContentLength = body.Length;
                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }

                // GetResponse throws WebException for error status codes and network failures,
                // which reaches the catch below with error set.
                using (WebResponse webResponse = webRequest.GetResponse())
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                {
                    TMessage message = JsonConvert.DeserializeObject<TMessage>(reader.ReadToEnd());
                    // A body of JSON null gives a null message, and a message without a response
                    // member gives null from responseOf; both fall through to the log and the
                    // fallback.
                    TResponse response = message == null ? null : responseOf(message);
                    if (response != null)
                    {
                        return response;
                    }
                }

                _log.ErrorFormat("RegistrationClient::Send:: {0} answered without a response", endpoint);
            }
            catch (Exception e)
            {
                error = e;
                _log.Error(string.Format("RegistrationClient::Send:: {0} failed ({1})", endpoint, _impId), e);
            }

            // Reached from both failure paths; Code NONE is the "no answer" code and every other
            // member keeps its default.
            return new TResponse { Code = ResponseCode.NONE };
        }
    }
}
