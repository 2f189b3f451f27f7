// Stand-in for the Rhino.Compute client. There is no Rhino Compute server here, so a call to the
// service fails with a message naming the address it was sent to.
using System;

namespace Rhino.Compute
{
    public static class ComputeServer
    {
        /// <summary>The service's address: this machine unless settings say otherwise.</summary>
        public static string WebAddress { get; set; } = "http://localhost:8081/";

        /// <summary>Sends one call to a function of the service and returns its answer.</summary>
        public static T Post<T>(string function, params object[] postData) =>
            throw new InvalidOperationException($"Unable to reach Rhino Compute at {WebAddress} for {function}");
    }
}
