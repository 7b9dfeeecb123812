// Stand-in for Ghostscript.NET's GhostscriptProcessor (not served here): only the members that
// Program calls. The switches are handed to Debian's Ghostscript library, libgs10.
namespace Ghostscript.NET.Processor
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Runs Ghostscript in this process with the given switches.
    /// </summary>
    public class GhostscriptProcessor : IDisposable
    {
        /// <summary>
        /// Debian's Ghostscript library.
        /// </summary>
        private const string c_library = "libgs.so.10";

        /// <summary>
        /// Ghostscript's code for a run that ended by quitting, which is no error.
        /// </summary>
        private const int c_errorQuit = -101;

        /// <summary>
        /// Ghostscript's callback for reading or writing its standard streams.
        /// </summary>
        /// <param name="caller">Caller handle.</param>
        /// <param name="buffer">The bytes.</param>
        /// <param name="length">How many bytes.</param>
        /// <returns>How many bytes were read or written.</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int StdioCallback(IntPtr caller, IntPtr buffer, int length);

        /// <summary>
        /// Run Ghostscript with no console input, so it ends by itself where it would wait for a key.
        /// </summary>
        /// <param name="args">Switches; the first is taken as the program name.</param>
        /// <param name="stdIO">Unused; Ghostscript's output goes to the console.</param>
        public void StartProcessing(string[] args, object stdIO)
        {
            IntPtr instance;
            int code = gsapi_new_instance(out instance, IntPtr.Zero);
            if (code < 0)
            {
                throw new InvalidOperationException(string.Format("Ghostscript could not start: {0}", code));
            }

            StdioCallback input = (caller, buffer, length) => 0;
            StdioCallback output = (caller, buffer, length) => Write(Console.Out, buffer, length);
            StdioCallback error = (caller, buffer, length) => Write(Console.Error, buffer, length);
            try
            {
                gsapi_set_stdio(instance, input, output, error);
                code = gsapi_init_with_args(instance, args.Length, args);
                int exitCode = gsapi_exit(instance);
                if (code == c_errorQuit || code == 0)
                {
                    code = exitCode;
                }
            }
            finally
            {
                gsapi_delete_instance(instance);
                GC.KeepAlive(input);
                GC.KeepAlive(output);
                GC.KeepAlive(error);
            }

            if (code < 0 && code != c_errorQuit)
            {
                throw new InvalidOperationException(string.Format("Ghostscript failed: {0}", code));
            }
        }

        /// <summary>
        /// Nothing is held between runs.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Write Ghostscript's bytes to a console stream.
        /// </summary>
        /// <param name="writer">Console stream.</param>
        /// <param name="buffer">The bytes.</param>
        /// <param name="length">How many bytes.</param>
        /// <returns>How many bytes were written.</returns>
        private static int Write(TextWriter writer, IntPtr buffer, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(buffer, bytes, 0, length);
            writer.Write(Encoding.UTF8.GetString(bytes));
            return length;
        }

        /// <summary>
        /// Create a Ghostscript instance.
        /// </summary>
        [DllImport(c_library)]
        private static extern int gsapi_new_instance(out IntPtr instance, IntPtr caller);

        /// <summary>
        /// Set the callbacks for standard input, output and error.
        /// </summary>
        [DllImport(c_library)]
        private static extern int gsapi_set_stdio(IntPtr instance, StdioCallback input, StdioCallback output, StdioCallback error);

        /// <summary>
        /// Run Ghostscript with the switches.
        /// </summary>
        [DllImport(c_library)]
        private static extern int gsapi_init_with_args(IntPtr instance, int argc, string[] argv);

        /// <summary>
        /// Finish the run.
        /// </summary>
        [DllImport(c_library)]
        private static extern int gsapi_exit(IntPtr instance);

        /// <summary>
        /// Free the instance.
        /// </summary>
        [DllImport(c_library)]
        private static extern void gsapi_delete_instance(IntPtr instance);
    }
}
