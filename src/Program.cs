/*
 * Checks whether the COM server registered under the ProgID Scansrv.Application has its executable
 * on disk, using one of two lookups the user picks at the console. The old route gets the CLSID
 * from Type.GetTypeFromProgID. It reads HKLM\SOFTWARE\Classes\CLSID\{clsid}\LocalServer32,
 * printing and swallowing errors at each level. The new route reads the CLSID from HKCR and then
 * the same HKLM key, letting exceptions rise to ToolInstalled, which prints them. Both routes end
 * in File.Exists on the default value of LocalServer32, and every registry helper asserts an
 * unrestricted RegistryPermission and reverts it in finally.
 */
using System;
using Microsoft.Win32;
using System.Security.Permissions;

namespace RegTest
{
    class Program
    {
        static void Main(string[] args)
        {

            Console.WriteLine("1. Tikrinti rakta pagal sena versija." + Environment.NewLine +
                "2. Tikrinti rakta pagal nauja versija.");
            var select = Console.ReadLine();
            int selected = 0;

            // TryParse returns false for null input (end of stream) or non-numeric text, so both
            // reach the else branch; any other number reaches default, while input "2" runs the
            // new lookup.
            if (int.TryParse(select, out selected))
            {
                switch (selected)
                {
                    case 1:
                        // The bool result is discarded in both cases, so the user learns the
                        // outcome only from messages printed along the way.
                        ToolInstalledOld();
                        break;

                    case 2:
                        ToolInstalled();
                        break;

                    default:
                        Console.WriteLine("Wrong selection!!!" + Environment.NewLine + "Press any kay for exit");
                        Console.ReadKey();
                        break;
                }

            }
            else
            {
                Console.WriteLine("You must type numeric value only!!!" + Environment.NewLine + "Press any kay for exit");
                Console.ReadKey();
            }
        }

        #region New

        /// <summary>
        /// Returns true only when the path read from LocalServer32 names an existing file; any
        /// exception from the lookup chain is printed and becomes false after a key press.
        /// </summary>
        private static bool ToolInstalled()
        {
            try
            {
                // File.Exists returns false rather than throwing for an empty path, so a missing
                // default value yields false.
                return System.IO.File.Exists(GetScanningToolPath());
            }
            catch(Exception ex)
            {
                Console.WriteLine("Klaida: " + ex.Message);
                Console.ReadKey();
            }
            return false;
        }

        #endregion

        #region Old

        /// <summary>
        /// Most errors are caught by the old inner helpers, so this catch mainly sees
        /// GetTypeFromProgID failing for an unregistered ProgID.
        /// </summary>
        private static bool ToolInstalledOld()
        {
            try
            {
                return System.IO.File.Exists(GetScanningToolPathOld());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Klaida: " + ex.Message);
                Console.ReadKey();
            }
            return false;
        }
        
        private static string GetScanningToolPathOld()
        {
            // With throwOnError true, an unregistered ProgID throws instead of returning null, and
            // Guid.ToString() gives hyphenated hex digits without braces, which is why the next
            // line adds them.
            var clsid = System.Type.GetTypeFromProgID(@"Scansrv.Application", true).GUID.ToString();
            // An empty name selects the key's default value.
            return GetHKLMRegistryKeyValueOld(@"SOFTWARE\Classes\CLSID\{"+ clsid +"}\\LocalServer32", string.Empty);
        }

        private static string GetHKLMRegistryKeyValueOld(string path, string name)
        {
            // If the inner read fails, it reports its own error and returns string.Empty, so this
            // method still prints the found-key message with an empty value.
            string returnValue = "";
            RegistryKey baseKey = null;
            RegistryPermission rp = new RegistryPermission(PermissionState.Unrestricted);

            try
            {
                // Assert and RevertAssert pair within one method frame, which is why each helper
                // creates, asserts and reverts its own permission object.
                rp.Assert();
                baseKey = Registry.LocalMachine;
                returnValue = GetRegistryKeyValueOld(baseKey, path, name);
                Console.WriteLine("Raktas rastas: " + returnValue);
                System.Console.ReadKey();

            }
            catch (Exception ex)
            {
                Console.WriteLine("Klaida: " + ex.Message);
                System.Console.ReadKey();
            }
            finally
            {
                if (baseKey != null)
                    baseKey.Close();
                RegistryPermission.RevertAssert();
            }
            return returnValue;
        }

        #endregion

        private static string GetScanningToolPath()
        {
            //Scansrv.Application\CLSID = символ из класса HKEY_CLASSES_ROOT
            //HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\{Результат}\LocalServer32 = строка

            // The CLSID is the default value of the ProgID's CLSID key; an empty one makes the
            // lookup return an empty path, so File.Exists reports false with no message.
            string keyCLSID = GetRegistryKeyValue(Registry.ClassesRoot, @"Scansrv.Application\CLSID", string.Empty);
            if (keyCLSID != string.Empty)
            {
                Console.WriteLine("Raktas rastas: " + keyCLSID);
                System.Console.ReadKey();

                // The CLSID read from HKCR already carries its braces, unlike the old
                // lookup, so it is concatenated as is.
                return GetHKLMRegistryKeyValue(@"SOFTWARE\Classes\CLSID\" + keyCLSID + @"\LocalServer32", string.Empty);
            }
            else return string.Empty;
        }

        /// <summary>
        /// Returns the names of the immediate subkeys under an HKCR path, with no fallback, so
        /// every failure reaches the caller.
        /// </summary>
        private static string[] GetHKCRRegistryKeySubkeys(string path)
        {
            RegistryKey baseKey = null;
            string[] returnValue;
            RegistryPermission rp = new RegistryPermission(PermissionState.Unrestricted);

            try
            {
                rp.Assert();
                // OpenSubKey returns null when the ProgID key is absent, so the next line throws
                // NullReferenceException, which propagates to the caller.
                baseKey = Registry.ClassesRoot.OpenSubKey(path);
                returnValue = baseKey.GetSubKeyNames();
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace, and finally still closes the key
                // and reverts the assert before the exception leaves.
                throw;
            }
            finally
            {
                if (baseKey != null)
                    baseKey.Close();
                RegistryPermission.RevertAssert();
            }
            return returnValue;
        }

        /// <summary>
        /// Unlike the Old variant, prints nothing and lets exceptions from GetRegistryKeyValue
        /// propagate, leaving reporting to ToolInstalled.
        /// </summary>
        private static string GetHKLMRegistryKeyValue(string path, string name)
            {
                string returnValue = "";
                RegistryKey baseKey = null;
                RegistryPermission rp = new RegistryPermission(PermissionState.Unrestricted);

                try
                {
                    rp.Assert();
                    baseKey = Registry.LocalMachine;
                    returnValue = GetRegistryKeyValue(baseKey, path, name);
                        
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    if (baseKey != null)
                        baseKey.Close();
                    RegistryPermission.RevertAssert();
                }
                return returnValue;
            }

        /// <summary>
        /// Opens path under baseKey and returns the named value as text, or string.Empty when the
        /// key exists but lacks the value.
        /// </summary>
        private static string GetRegistryKeyValue(RegistryKey baseKey, string path, string name)
        {
            string returnValue = string.Empty;
            RegistryKey key = null;
            RegistryPermission rp = new RegistryPermission(PermissionState.Unrestricted);

            try
            {
                rp.Assert();
                // OpenSubKey returns null for a missing path, so the next line throws
                // NullReferenceException, which the rethrow passes up.
                key = baseKey.OpenSubKey(path);
                // GetValue returns the supplied string.Empty when the value is absent, so ToString
                // is not called on null in that case.
                returnValue = key.GetValue(name, string.Empty).ToString();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (key != null)
                    key.Close();
                RegistryPermission.RevertAssert();
            }
            return returnValue;
        }

        /// <summary>
        /// Performs the same read as GetRegistryKeyValue, but failures such as a missing key are
        /// printed, wait for a key press and yield string.Empty instead of propagating.
        /// </summary>
        private static string GetRegistryKeyValueOld(RegistryKey baseKey, string path, string name)
        {
            string returnValue = string.Empty;
            RegistryKey key = null;
            RegistryPermission rp = new RegistryPermission(PermissionState.Unrestricted);

            try
            {
                rp.Assert();
                key = baseKey.OpenSubKey(path);
                returnValue = key.GetValue(name, string.Empty).ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Klaida: " + ex.Message);
                System.Console.ReadKey();
            }
            finally
            {
                if (key != null)
                    key.Close();
                RegistryPermission.RevertAssert();
            }
            return returnValue;
        }
    }
}
