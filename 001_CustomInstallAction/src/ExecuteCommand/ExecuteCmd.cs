/*
 * Starts an external process with no window, reads its standard output and error to the end, and
 * stores them with any exception message in shared static properties instead of returning or
 * throwing. One Sync overload wraps the command in "cmd /c", the other starts the executable
 * directly; Async runs the direct overload on the thread pool.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ExecuteCommand
{
    public static class ExecuteCmd
    {
        /// <summary>
        /// Every Sync call clears all three first, so they hold only the most recent call's output.
        /// </summary>
        public static string result { get; private set; }
        public static string error { get; private set; }
        public static string exception { get; private set; }

        /// <summary>
        /// 「cmd」を使ってコマンドを同期的に実行する
        /// </summary>
        /// <param name="command"></param>
        public static void Sync(object command)
        {
            try
            {
                error = string.Empty;
                exception = string.Empty;
                result = string.Empty;
                //情報注入
                var psInfo = new ProcessStartInfo("cmd", "/c " + command);
                //標準出力を読み取れるようにする
                psInfo.RedirectStandardOutput = true;
                //エラー データを読み取れるようにする
                psInfo.RedirectStandardError = true;
                // シェルを使用しない
                psInfo.UseShellExecute = false;
                //コンソール ウィンドウを開かない
                psInfo.CreateNoWindow = true;

                var proc = new Process();
                proc.StartInfo = psInfo;
                proc.Start();
                // Standard error is drained while standard output is read to the end, so a child
                // filling either pipe does not block.
                var stderr = proc.StandardError.ReadToEndAsync();
                result = proc.StandardOutput.ReadToEnd();
                error = stderr.Result;
                // Returns after at most 10 seconds whether or not the process has exited; Dispose
                // does not end a process still running.
                proc.WaitForExit(10000);
                proc.Dispose();
            }
            catch (Exception e)
            {
                // A failure to start, such as a missing executable, leaves result and error empty
                // and puts the message here.
                exception = e.Message;
            }
        }

        /// <summary>
        /// 任意のコマンドを同期的に実行する
        /// </summary>
        /// <param name="command"></param>
        /// <param name="parameters"></param>
        public static void Sync(string command, string parameters)
        {
            try
            {
                error = string.Empty;
                exception = string.Empty;
                result = string.Empty;
                //情報注入
                var psInfo = new ProcessStartInfo(command, parameters);
                //標準出力を読み取れるようにする
                psInfo.RedirectStandardOutput = true;
                //エラー データを読み取れるようにする
                psInfo.RedirectStandardError = true;
                // シェルを使用しない
                psInfo.UseShellExecute = false;
                //コンソール ウィンドウを開かない
                psInfo.CreateNoWindow = true;

                var proc = new Process();
                proc.StartInfo = psInfo;
                proc.Start();
                var stderr = proc.StandardError.ReadToEndAsync();
                result = proc.StandardOutput.ReadToEnd();
                error = stderr.Result;
                proc.WaitForExit(10000);
                proc.Dispose();
            }
            catch (Exception e)
            {
                exception = e.Message;
            }
        }

        /// <summary>
        /// 任意のコマンドを非同期的に実行する
        /// </summary>
        /// <param name="command"></param>
        /// <param name="parameters"></param>
        public static async void Async(string command, string parameters)
        {
            try
            {
                // As async void, the caller gets no task and cannot await this; it returns at the
                // first await, and completion shows only in the static properties.
                await Task.Run(() =>
                    {
                        Sync(command, parameters);
                    });
            }
            catch (ThreadStartException e)
            {
                error = e.Message;
            }
            catch (ThreadAbortException e)
            {
                error = e.Message;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

    }
}
