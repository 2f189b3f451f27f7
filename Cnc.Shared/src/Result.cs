/*
 * Outcome of an operation: a success flag plus messages, which go to Info on success and to Errors
 * on failure. A null or empty single message is dropped, so a failed Result may carry no error
 * text.
 */
using System.Collections.Generic;

namespace Cnc.Shared
{
    public class Result
    {
        public bool Success;
        public List<string> Info = new List<string>();
        public List<string> Errors = new List<string>();

        public Result(bool success)
        {
            Success = success;
        }

        public Result(bool success, string msg)
        {
            Success = success;

            if (string.IsNullOrEmpty(msg)) return;

            if(success)
            {
                Info.Add(msg);
            }
            else
            {
                Errors.Add(msg);
            }
        }

        public Result(bool success, List<string> msgs)
        {
            Success = success;

            if (!msgs.ContainsValidItems())
            {
                return;
            }

            if (success)
            {
                Info.AddRange(msgs);
            }
            else
            {
                Errors.AddRange(msgs);
            }
        }
    }
}
