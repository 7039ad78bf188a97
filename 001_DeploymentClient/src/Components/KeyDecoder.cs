using Microsoft.Win32;

namespace Deployment_Client.Components
{
    internal static class KeyDecoder
    {
        /// <summary>
        /// Decode the Windows product key from DigitalProductId: bytes 52 to 66 hold the key as a number in base 24.
        /// In the newer format bit 3 of byte 66 is set and the first digit tells where the "N" goes.
        /// </summary>
        /// <returns>The key as XXXXX-XXXXX-XXXXX-XXXXX-XXXXX, "" when there is no DigitalProductId</returns>
        internal static string GetWindowsProductKeyFromRegistry()
        {
            byte[] digitalProductId;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                digitalProductId = key?.GetValue("DigitalProductId") as byte[];
            }

            if (digitalProductId == null)
            {
                return "";
            }

            const int keyOffset = 52;
            const string digits = "BCDFGHJKMPQRTVWXY2346789";

            bool isNewFormat = (digitalProductId[66] & 0x08) != 0;
            digitalProductId[66] = (byte)(digitalProductId[66] & 0xF7);

            string productKey = "";
            int current = 0;

            // 25 digits, each the remainder of dividing the 15 bytes by 24
            for (int i = 24; i >= 0; i--)
            {
                current = 0;
                for (int j = 14; j >= 0; j--)
                {
                    current = current * 256 + digitalProductId[j + keyOffset];
                    digitalProductId[j + keyOffset] = (byte)(current / 24);
                    current = current % 24;
                }
                productKey = digits[current] + productKey;
            }

            if (isNewFormat)
            {
                // The first digit is the position of "N" among the other 24
                productKey = productKey.Substring(1).Insert(current, "N");
            }

            for (int i = 5; i < productKey.Length; i += 6)
            {
                productKey = productKey.Insert(i, "-");
            }

            return productKey;
        }
    }
}
