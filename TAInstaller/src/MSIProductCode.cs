using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TAInstaller
{
    /// <summary>
    /// Windows Installer helpers for finding installed product codes and reading product
    /// properties.
    /// </summary>
    internal class MSIProductCode
    {
        /// <summary>
        /// Getting product code for TouchPoint agent install by taking upgrade code
        /// </summary>
        /// <param name="upgradeCode">Pass valid upgrade code GUID.</param>
        /// <returns>ProductCode as String.</returns>
        public string GetProductcodeFromUpgradecode(string upgradeCode)
        {
            return GetProductcodeFromUpgradecode(upgradeCode, 1);
        }

        /// <summary>
        /// Getting product code for TouchPoint agent install by taking upgrade code
        /// </summary>
        /// <param name="upgradeCode">Pass valid upgrade code GUID.</param>
        /// <param name="retryCount">Retry count to get ProductCdode, by default 1</param>
        /// <returns>ProductCode as String.</returns>
        public string GetProductcodeFromUpgradecode(string upgradeCode, int retryCount = 1)
        {
            StringBuilder sb = null;
            if (retryCount <= 0)
            {
                retryCount = 1;
            }

            while (0 < retryCount--)
            {
                try
                {
                    int productIndex = 0;
                    int result;
                    do
                    {
                        // 39 chars holds a 38-character braced GUID plus the terminating null.
                        sb = new StringBuilder(39);
                        result = NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, productIndex++, sb);

                    } while (!IsProductInstalled(sb.ToString()) && result == NativeMethods.NoError);
                    if (!string.IsNullOrWhiteSpace(Convert.ToString(sb)))
                    {
                        TAInstaller.Util.Log.Info(string.Format(" ProductCode [{0}], UpgradeCode [{1}]", sb, upgradeCode));
                        break;
                    }

                    if (retryCount > 0)
                    {
                        TAInstaller.Util.Log.Info("Unable to fetch ProductCode for UpgradeCode [" + upgradeCode + "]");
                        TAInstaller.Util.Log.Info("Retry again..!!");
                        Task.Delay(TimeSpan.FromSeconds(10)).Wait();
                    }
                    else
                    {
                        TAInstaller.Util.Log.Info("Unable to fetch ProductCode for UpgradeCode [" + upgradeCode + "]. Exit..");
                    }
                }
                catch (Exception ex)
                {
                    TAInstaller.Util.Log.Error("Exception while getting product code from upgrade code: " + ex.Message);
                }
            }

            return Convert.ToString(sb);
        }

        /// <summary>
        /// Checking Product code is installed on or not
        /// </summary>
        /// <param name="productCode">ProductCode to be validated</param>
        /// <returns>True or False based on whether product is installed or not</returns>
        private bool IsProductInstalled(string productCode)
        {
            // Only INSTALLSTATE_DEFAULT counts as installed.
            return (NativeMethods.MsiQueryProductState(productCode) == INSTALLSTATE.INSTALLSTATE_DEFAULT);
        }

        /// <summary>
        /// Getting reversed product code
        /// </summary>
        /// <param name="productCode">Pass product code string</param>
        /// <returns>Reversed product code string</returns>
        public string GetReversedProductCode(string productCode)
        {
            if (string.IsNullOrWhiteSpace(productCode))
            {
                return string.Empty;
            }
            List<string> productCodeList = new List<string>();
            productCodeList.Add(productCode.Substring(1, 8));
            productCodeList.Add(productCode.Substring(10, 4));
            productCodeList.Add(productCode.Substring(15, 4));
            productCodeList.Add(productCode.Substring(20, 4));
            productCodeList.Add(productCode.Substring(25, 12));
            return GetReverseListProdCode(ref productCodeList);
        }

        /// <summary>
        /// Getting product code info based on passed proery name
        /// </summary>
        /// <param name="code">Proudct code or Upgrade Code</param>
        /// <param name="property">Property name</param>
        /// <param name="value">out put value to be passed</param>
        /// <returns>result of the method, true or false</returns>
        public bool GetProductInfo(string code, string property, out string value, bool isUpgradeCode = false)
        {
            // len is the buffer size passed in; the API updates it.
            value = null;
            int err;
            int len = 512;
            var buff = new StringBuilder(len);
            var productCode = isUpgradeCode ? GetProductcodeFromUpgradecode(code) : code;
            if (string.IsNullOrEmpty(productCode)) { return false; }

            // A return of 0 means success; any other code leaves value as whatever the buffer
            // holds.
            err = NativeMethods.MsiGetProductInfo(productCode, property, buff, ref len);
            TAInstaller.Util.Log.Info(string.Format("{0} :: {1} {2} :: {3}", property, err, buff.Length, buff));
            value = buff?.ToString();
            return (err == NativeMethods.NoError);
        }

        /// <summary>
        /// Getting reversed product code
        /// </summary>
        /// <param name="source">Pass product code parts</param>
        /// <returns>Reversed product code string</returns>
        private string GetReverseListProdCode(ref List<string> source)
        {
            if(source == null)
            {
                source = new List<string>();
            }
            string result = string.Empty;
            for (int i = 0; i < 3; i++)
            {
                var newArray = source.ElementAt(i).ToCharArray();
                Array.Reverse(newArray);
                result += new string(newArray);
            }
            result += AlternateReverseString(source.ElementAt(3));
            result += AlternateReverseString(source.ElementAt(4));
            return result;
        }

        /// <summary>
        /// Alternate Reversing method for string
        /// </summary>
        private string AlternateReverseString(string str)
        {
            string result = string.Empty;
            var len = str.Length;
            for (int i = 0; i < len; i++)
            {
                var val1 = str.ElementAt(i);
                var val2 = str.ElementAt(i + 1);
                i++;
                result += val2.ToString();
                result += val1.ToString();
            }
            return result;
        }
    }
}
