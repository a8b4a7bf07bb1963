/*
 * Reports whether a product is installed by checking whether a registry key exists under
 * HKEY_LOCAL_MACHINE. A 64-bit process checks the WOW6432Node path and any other process checks
 * the plain path.
 */
using Microsoft.Win32;
using System;

namespace talrivan.SystemComm.FenlarioDirect
{
    public class FenlarioDirectHelper : IFenlarioDirectHelper
    {
        private readonly string FENLARIO_DIRECT_REGISTRY_KEY_64_BIT = @"Software\WOW6432Node\Fenlario\Direct";
        private readonly string FENLARIO_DIRECT_REGISTRY_KEY = @"Software\Fenlario\Direct";

        private bool DoesRegistryKeyExistLocalMachine(string registryKey)
        {
            // OpenSubKey returns null when the key is absent. An opened key is closed at once,
            // because only its presence is used.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey);

            if (key != null)
            {
                key.Close();
                return true;
            }

            return false;
        }

        public bool IsFenlarioDirectInstalled()
        {
            if (Environment.Is64BitProcess)
            {
                return DoesRegistryKeyExistLocalMachine(FENLARIO_DIRECT_REGISTRY_KEY_64_BIT);
            }

            return DoesRegistryKeyExistLocalMachine(FENLARIO_DIRECT_REGISTRY_KEY);
        }
    }
}
