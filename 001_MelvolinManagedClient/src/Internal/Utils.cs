/*
 * Helpers used across the client: awaitable waits on a WaitHandle through thread-pool
 * registrations, exception and byte-array formatting for logs, turning a task's outcome into a
 * bool, and masking private JSON values before logging. The wait helpers complete a
 * TaskCompletionSource from a one-shot registration and unregister it afterwards. The masking
 * works on a deep copy and walks every token recursively.
 */
using Newtonsoft.Json.Linq;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Melvolin.ManagedClient.Internal
{
    using System.Collections.Generic;


    internal static class Utils
    {
        internal static Task<bool> WaitOneAsync(this WaitHandle waitHandle, TimeSpan timeout)
        {
            // Truncates to whole milliseconds, so 1.9 ms becomes 1. A value of -1 ms gives -1,
            // which RegisterWaitForSingleObject treats as no timeout.
            return InternalWaitOneAsync(waitHandle, (int) timeout.TotalMilliseconds);
        }

        internal static string Print(this Exception ex)
        {
            // For an AggregateException, lists every inner exception, comma-separated, in place of
            // the outer one.
            AggregateException aggrEx = ex as AggregateException;
            if (aggrEx != null)
                return "AggregateException: " + String.Join(", ", aggrEx.InnerExceptions.Select(e => e.ToString()));
            else
                return ex.ToString();
        }

        internal static Task<bool> InternalWaitOneAsync(WaitHandle waitHandle, int timeoutInMs)
        {
            if (waitHandle == null)
                throw new ArgumentNullException("waitHandle");

            var tcs = new TaskCompletionSource<bool>();
            // With executeOnlyOnce true, the callback fires once: a signalled handle gives true
            // and a timeout gives false. On an auto-reset event, a successful wait consumes the
            // signal.
            RegisteredWaitHandle rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle, (state, timedOut) => tcs.TrySetResult(!timedOut), null,
                timeoutInMs, true);

            var t = tcs.Task;
            // Unregisters after the task completes. The continuation is not awaited, and the
            // returned task does not wait for it.
            t.ContinueWith(antecedent => rwh.Unregister(null));
            return t;
        }

        /// <summary>
        /// Any exception from the awaited task, cancellation included, is logged at info level and
        /// turned into false instead of being rethrown.
        /// </summary>
        internal static async Task<bool> GetAsyncBoolResult(this Task asyncTask)
        {
            try
            {
                await asyncTask;
                return true;
            }
            catch (Exception e)
            {
                Logging.Logger.InfoFormat("async operation failed: {0}", e);
                return false;
            }
        }

        internal static JObject ClearPrivateData(this JObject json)
        {
            string[] keysToClearOut = { "Password", "User" };
            // Values under these keys keep only a prefix: 11 characters when the key belongs to an
            // object met as a child, 5 when the property itself is visited.
            var keysToPrintStart = new[] { "AKey", "Key", "ServiceId", "serviceId" };
            // The deep copy leaves the caller's object unchanged.
            JObject token = (JObject)json.DeepClone();
            CleanToken(token, keysToClearOut, keysToPrintStart);
            return token;
        }

        private static void CleanToken(JToken cleanJson, string[] fullClear, string[] printStart)
        {
            // Enumerating an object yields its properties, and enumerating an array yields its
            // items. The object branch handles objects inside arrays, the property branch handles
            // named values, and the recursion below visits every child.
            foreach (var child in cleanJson)
            {
                var jObj = child as JObject;
                if (jObj != null)
                {
                    foreach (KeyValuePair<string, JToken> field in jObj)
                    {
                        if (fullClear.Contains(field.Key))
                        {
                            child[field.Key] = "***";
                        }
                        else 
                        { 
                            if (printStart.Contains(field.Key))
                            {
                                string value = field.Value.ToString();
                                // A value of 11 characters or fewer is dropped entirely, so
                                // "short" becomes "***". "ABCDEFGHIJKLMN" becomes
                                // "ABCDEFGHIJK***".
                                child[field.Key] = (value.Length > 11 ? value.Substring(0, 11) : "") + "***";
                            }
                        }
                    }
                }
                else
                {
                    var jProp = child as JProperty;
                    if ((jProp != null) && jProp.HasValues)
                    {
                        if (fullClear.Contains(jProp.Name))
                        {
                            jProp.Value = "***";
                        }
                        else if (printStart.Contains(jProp.Name) && (jProp.Value != null) && jProp.Value.ToString().Length > 5)
                        {
                            // Only values longer than 5 characters are shortened: a 12-character
                            // key becomes its first 5 characters plus "****", and shorter values
                            // stay as they are.
                            jProp.Value = jProp.Value.ToString().Substring(0, 5) + "****";
                        }
                    }
                }

                foreach (var subChild in child.Children())
                {
                    CleanToken(subChild, fullClear, printStart);
                }
            }
        }

        /// <summary>
        /// maxLength 0 means the whole array; otherwise at most maxLength bytes are shown. Bytes 0A
        /// FF 01 with maxLength 2 give "0A FF".
        /// </summary>
        internal static string ByteArrayToString(this byte[] ba, int maxLength = 0)
        {
            string dump;
            if (maxLength == 0)
            {
                dump = BitConverter.ToString(ba);
            }
            else
            {
                dump = BitConverter.ToString(ba, 0, Math.Min(maxLength, ba.Length));
            }

            return dump.Replace("-", " ");
        }

        /// <summary>
        /// Unlike the two-argument overload, this wait can end early through the token.
        /// Cancellation returns false, the same as a timeout, so the result does not tell the two
        /// apart.
        /// </summary>
        internal static async Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            RegisteredWaitHandle registeredHandle = null;
            CancellationTokenRegistration tokenRegistration = default(CancellationTokenRegistration);

            try
            {
                var tcs = new TaskCompletionSource<bool>();
                registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                    handle,
                    (state, timedOut) => ((TaskCompletionSource<bool>) state).TrySetResult(!timedOut),
                    tcs,
                    (int) timeout.TotalMilliseconds,
                    true);

                tokenRegistration = cancellationToken.Register(
                    state => ((TaskCompletionSource<bool>) state).TrySetCanceled(),
                    tcs);

                return await tcs.Task;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
            finally
            {
                // Runs on every outcome, removing both the wait registration and the token
                // callback so neither outlives the call.
                registeredHandle?.Unregister(null);
                tokenRegistration.Dispose();
            }
        }
    }
}
