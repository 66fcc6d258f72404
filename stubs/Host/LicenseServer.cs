// Stand-in for the registration (licence) server: answers each IRegister operation (Retrieve, Submit,
// Unsubscribe, GetLicenseKey) over the binding that RegistrationExtension builds, always with a refusal
// (an ErrorCode), and keeps every request it received.
using System.Collections.Generic;
using System.IO;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TelriNia.Xrm.PowerPack.RegistrationService;

namespace PowerMarketingAutomation.Host
{
    public class LicenseServer : LoopbackServer
    {
        /// <summary>The error code of every answer: not registered</summary>
        public const int RefusalCode = 403;

        private static readonly Dictionary<string, (System.Type Request, System.Type Response)> Operations = new Dictionary<string, (System.Type, System.Type)>
        {
            { "http://tempuri.org/IRegister/Retrieve", (typeof(RetrieveRequest), typeof(RetrieveResponse)) },
            { "http://tempuri.org/IRegister/Submit", (typeof(SubmitRequest), typeof(SubmitResponse)) },
            { "http://tempuri.org/IRegister/Unsubscribe", (typeof(UnsubscribeRequest), typeof(UnsubscribeResponse)) },
            { "http://tempuri.org/IRegister/GetLicenseKey", (typeof(GetLicenseKeyRequest), typeof(GetLicenseKeyResponse)) },
        };

        public LicenseServer() : base(true)
        {
        }

        /// <summary>The requests received, in order: RetrieveRequest, SubmitRequest, UnsubscribeRequest or GetLicenseKeyRequest</summary>
        public List<object> Received { get; } = new List<object>();

        protected override async Task Handle(HttpContext context)
        {
            var encoder = new TextMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder;
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            body.Position = 0;
            var request = encoder.ReadMessage(body, int.MaxValue, context.Request.ContentType);

            if (!Operations.TryGetValue(request.Headers.Action, out var operation))
            {
                context.Response.StatusCode = 404;
                return;
            }
            lock (Received)
                Received.Add(TypedMessageConverter.Create(operation.Request, request.Headers.Action).FromMessage(request));

            var answer = System.Activator.CreateInstance(operation.Response);
            operation.Response.GetField("err").SetValue(answer, new ErrorCode { Code = RefusalCode });
            var replyAction = request.Headers.Action + "Response";
            var reply = TypedMessageConverter.Create(operation.Response, replyAction).ToMessage(answer, request.Version);
            reply.Headers.RelatesTo = request.Headers.MessageId;

            var output = new MemoryStream();
            encoder.WriteMessage(reply, output);
            context.Response.ContentType = encoder.ContentType;
            await context.Response.Body.WriteAsync(output.ToArray());
        }
    }
}
