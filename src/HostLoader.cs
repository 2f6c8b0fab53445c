/*
 * Finds the platform's native host library for this assembly's DllImport calls. Init registers
 * ImportResolver once. From then on each DllImport naming "Host" is loaded from the file chosen by
 * TelsalinHostName in the assembly's directory. The name properties pick among Windows, Linux and
 * macOS by asking RuntimeInformation in that order, and throw NotSupportedException anywhere else;
 * the All methods list the names for every platform at once.
 */
using System;
using System.IO;
using System.Linq;

namespace Telsalin.CoreBridge
{
    internal static class HostLoader
    {
        #region on_load
        /// <summary>
        /// Guards Init, because NativeLibrary.SetDllImportResolver throws InvalidOperationException
        /// if a resolver is already set for the assembly.
        /// </summary>
        private static bool loaded = false;
        /// <summary>
        /// Must equal the library name in each DllImport that should go through ImportResolver;
        /// other names are left to the runtime's default search.
        /// </summary>
        const string MyLibrary = "Host";
        #endregion


        /// <summary>
        /// Static fields are initialised in textual order, so this must stay above the three
        /// interpreter names that interpolate it; moved below them, it would still be null when
        /// they are built, and each name would be only its extension.
        /// </summary>
        private static string InterpreterNameRoot = "telsalin190_64_unicode";

        #region Windows
        /// <summary>
        /// The three host names all end in .dll, unlike the nethost and interpreter names, which
        /// use each platform's own native extension.
        /// </summary>
        private static string    WindowsTelsalinHostName = "Telsalin.Net.Bridge.Host.Windows.dll";
        private static string    WindowsNetHostName    = "nethost.dll";
        private static string    WindowsInterpreterName = $"{InterpreterNameRoot}.dll";
        #endregion
        #region Linux
        private static string    LinuxTelsalinHostName = "Telsalin.Net.Bridge.Host.Linux.dll";
        private static string    LinuxNetHostName    = "libnethost.so";
        private static string    LinuxInterpreterName = $"{InterpreterNameRoot}.so";

        #endregion
        #region OSX
        private static string    OSXTelsalinHostName = "Telsalin.Net.Bridge.Host.OSX.dll";
        private static string    OSXNetHostName    = "libnethost.dylib";
        private static string    OSXInterpreterName = $"{InterpreterNameRoot}.dylib";
        #endregion



        #region Extensions
        /// <summary>
        /// Gives only the extension, for example .so on Linux, matching the suffixes the
        /// interpreter names are built with.
        /// </summary>
        internal static string InterpreterExtension
        {
            get
            {

                // determine the OS
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // do something that is windows-specific
                    return ".dll";
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // do something that is Linux-specific
                    return ".so";
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // do something that is macOS-specific
                    return ".dylib";
                }

                // Unsupported OS!
                throw new NotSupportedException();
            }
        }
        #endregion
        #region Names

        internal static string InterpreterName
        {
            get
            {
                // determine the OS
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // do something that is windows-specific
                    return WindowsInterpreterName;
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // do something that is Linux-specific
                    return LinuxInterpreterName;
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // do something that is macOS-specific
                    return OSXInterpreterName;
                }

                // Unsupported OS!
                throw new NotSupportedException();
            }
        }
        #endregion
        #region Filenames


        /// <summary>
        /// This is the file ImportResolver loads for "Host", and FullName joins it to Location.
        /// </summary>
        internal static string TelsalinHostName
        {
            get
            {
                // determine the OS
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // do something that is windows-specific
                    return WindowsTelsalinHostName;
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // do something that is Linux-specific
                    return LinuxTelsalinHostName;
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // do something that is macOS-specific
                    return OSXTelsalinHostName;
                }

                // Unsupported OS!
                throw new NotSupportedException();
            }
        }

        #endregion
        
        #region Dependencies

        /// <summary>
        /// Lists every platform's name, not just the current one; AllDependencies combines these
        /// lists.
        /// </summary>
        internal static string[] AllTelsalinHostNames()
        {
            string[] result =
            {
                WindowsTelsalinHostName,
                LinuxTelsalinHostName,
                OSXTelsalinHostName
            };

            return result;
        }


        internal static string[] AllInterpreterNames()
        {
            string[] result =
            {
                WindowsInterpreterName,
                LinuxInterpreterName,
                OSXInterpreterName
            };

            return result;
        }
        internal static string NetHostLib
        {
            get
            {
                // determine the OS
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // do something that is windows-specific
                    return WindowsNetHostName;
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // do something that is Linux-specific
                    return LinuxNetHostName;
                }

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // do something that is macOS-specific
                    return OSXNetHostName;
                }

                // Unsupported OS!
                throw new NotSupportedException();
            }


        }

        internal static string[] AllNetHostLibs()
        {
            string[] result =
            {
                WindowsNetHostName,
                LinuxNetHostName,
                OSXNetHostName
            };

            return result;
        }

        /// <summary>
        /// Returns nine names in a fixed order: the three host libraries, then the three nethost
        /// libraries, then the three interpreters, each group ordered Windows, Linux, macOS.
        /// </summary>
        internal static string[] AllDependencies()
        {
            return AllTelsalinHostNames().Concat(AllNetHostLibs()).Concat(AllInterpreterNames()).ToArray();

        }

        #endregion

        #region location
        internal static string Location()
        {
            return CoreBridge.Location;
        }


        /// <summary>
        /// Path.Join adds a separator between the two parts only when needed and does not check
        /// that the file exists.
        /// </summary>
        internal static string FullName
        {
            get
            {
                // combine Location with HostName
                return System.IO.Path.Join(Location(),TelsalinHostName);
            }
        }
        #endregion

        #region DLLimport

        /// <summary>
        /// Imported from Host, so it binds through ImportResolver only if Init has run before its
        /// first call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(MyLibrary)]
        public static extern int foo();
        #endregion

        #region Initialisation
        internal static void Init()
        {
            // After the first call this does nothing, so Init can be called repeatedly.
            if (!loaded)
            {
                // Initialise DLL resolver
                System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(HostLoader).Assembly, ImportResolver);
                loaded = true;
            }
        }
        #endregion
        #region ImportResolver       
        private static IntPtr ImportResolver(string libraryName, System.Reflection.Assembly assembly, System.Runtime.InteropServices.DllImportSearchPath? searchPath)
        {
            IntPtr result = IntPtr.Zero;

            if (libraryName == MyLibrary)
            {
                // Only the assembly's own directory is searched. TryLoad leaves result zero if
                // loading fails, and returning zero lets the runtime fall back to its usual search
                // for the name.
                System.Runtime.InteropServices.NativeLibrary.TryLoad(HostLoader.TelsalinHostName, assembly, System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory, out result);
            }

            return result;
        }
        #endregion
    }
}
