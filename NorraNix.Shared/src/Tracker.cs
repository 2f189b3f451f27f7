/*
 * Reports command usage to a tracking proxy over HTTP. TrackCommand packs the user, version,
 * command, context and any errors into a TrackingPayload, turns it into JSON with SerialiseToJson,
 * and posts it with the user access key as a request header, racing the post against the timeout
 * in Helper.
 */
using Cnc.Shared;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorraNix.Shared
{
    public interface ITracker
    {
        string Name { get; }
        Task TrackCommand(string command, string context, System.Collections.Generic.IEnumerable<string> errors = null);
    }

    /// <summary>
    /// The fields are protected and TrackCommand is virtual, so a subclass can change how the
    /// report is sent while reusing the identity captured here.
    /// </summary>
    public class Tracker : ITracker
    {
        protected string pluginVersion;
        protected Guid userAccessKey;
        protected string userName;
        
        public string Name => "Proxy for Azure Application Insights";

        public Tracker(Guid userAccessKey, string pluginVersion, string userName)
        {
            this.pluginVersion = pluginVersion;
            this.userAccessKey = userAccessKey;
            this.userName = userName;
        }

        /// <summary>
        /// Starts the post in the background; the returned task ends when the post finishes or
        /// times out, and failures and timeouts are swallowed.
        /// </summary>
        public virtual Task TrackCommand(string command, string context, System.Collections.Generic.IEnumerable<string> errors = null)
        {
            // A new HttpClient is created for each call and disposed once the race ends, so the
            // default header added below applies only to this report.
            return Task.Run(async () =>
            {
                using (var client = new HttpClient())
                using (var posterTimeout = new CancellationTokenSource(Helper.timeoutMilliseconds))
                {
                    try
                    {
                        Task<bool> posterTask = Task.Run(async() =>
                        {
                            try
                            {
                                // The key travels both in this header and inside the payload body.
                                client.DefaultRequestHeaders.Add(Cnc.Shared.Settings.UserAccessKeyHeaderName, userAccessKey.ToString());

                                var payload = new TrackingPayload
                                {
                                    UserName = userName,
                                    UserAccessKey = userAccessKey.ToString(),
                                    PluginVersion = pluginVersion,
                                    Command = command,
                                    Context = context
                                };
                                // Errors are joined with ", " into one field, so ["a", "b"] is
                                // sent as "a, b"; with no errors the field stays null.
                                if (errors != null)
                                {
                                    payload.Errors = string.Join(", ", errors);
                                }

                                string serialised = SerialiseToJson(payload);
                                if (string.IsNullOrEmpty(serialised))
                                {
                                    return false;
                                }
                                var content = new StringContent(serialised, Encoding.UTF8, "application/json");

                                var response = await client.PostAsync(NorraNixPluginInfo.NorraNixTrackingProxyUrl, content);
                                // Only a 200 response counts as success; other statuses, thrown
                                // exceptions and an empty serialisation all give false.
                                return response.StatusCode == System.Net.HttpStatusCode.OK;
                            }
                            catch { }
                            return false;
                        }, posterTimeout.Token);

                        // Awaited, so the client and the timeout live until the post ends or times
                        // out; the cancel then ends the delay.
                        await Task.WhenAny(posterTask,
                            Task.Delay(Timeout.Infinite, posterTimeout.Token).ContinueWith(_ => false)).Unwrap();
                        posterTimeout.Cancel();
                    }
                    catch (OperationCanceledException)
                    {
                        // ignore and continue
                    }
                }
            });
        }

        /// <summary>
        /// Writes the payload into memory, rewinds the stream to its start and reads it back as
        /// JSON text; without the rewind the reader would start at the end and return an empty
        /// string.
        /// </summary>
        private string SerialiseToJson(TrackingPayload payload)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(TrackingPayload));
                serializer.WriteObject(stream, payload);
                stream.Position = 0;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        protected static string connStrKey = "ConnectionString";

        /// <summary>
        /// Property names become JSON member names, so renaming one changes the field the proxy
        /// receives.
        /// </summary>
        [DataContract]
        protected class TrackingPayload
        {
            [DataMember]
            public string UserName { get; set; }
            [DataMember]
            public string UserAccessKey { get; set; }
            [DataMember]
            public string PluginVersion { get; set; }
            [DataMember]
            public string Command { get; set; }
            [DataMember]
            public string Context { get; set; }
            [DataMember(IsRequired = false)]
            public string Errors { get; set; }
        }
    }
}
