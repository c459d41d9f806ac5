using System;
using System.Globalization;

namespace VideoOS.Central.ServerInstall
{
	/// <summary>
	/// Verify if a SLC matches the given product.
	/// </summary>
	public class SLCValidator
	{
        /// <summary>
        /// Only static members; no instances.
        /// </summary>
        private SLCValidator()
        {
        }

        /// <summary>
        /// Check if the supplied SLC is valid.
        /// </summary>
        /// <param name="SLCtxt">The SLC to verify</param>
        /// <param name="productText">The Number of the Product as hex</param>
        /// <param name="errorText">Returns a text describing the SLC failure, if failed.</param>
        /// <returns>Returns LicenseCheckResult.OK if the SLC is valid.</returns>
        public static LicenseCheckResult CheckSLC(string SLCtxt, string productText, ref string errorText)
		{
            LicenseCheckResult result = LicenseCheckResult.OK;
            errorText = "";

            try
            {
                UInt32 pnum = 0;
                if (SLCtxt == null)
                {
                    throw new LicenseCheckException(LicenseCheckResult.InvalidLicense);
                }
                if (productText == null)
                {
                    throw new LicenseCheckException(LicenseCheckResult.InvalidProductCode);
                }

                SLCtxt = SLCtxt.ToUpper().Trim();
                productText = productText.ToUpper().Trim();
                try
                {
                    pnum = UInt32.Parse(productText, NumberStyles.AllowHexSpecifier);
                }
                catch (Exception)
                {
                    throw new LicenseCheckException(LicenseCheckResult.InvalidProductCode);
                }

                if (SLCtxt.Length != "AAA-CCCC-DDDD".Length)
                {
                    throw new LicenseCheckException(LicenseCheckResult.InvalidLicense);
                }
                if (SLCtxt.Substring(0, 3) != productText)
                {
                    throw new LicenseCheckException(LicenseCheckResult.InvalidLicense);
                }
                try
                {
                    UInt32 actSl1 = Convert.ToUInt32(SLCtxt.Substring(4, 4), 16);
                    UInt32 actSl2 = Convert.ToUInt32(SLCtxt.Substring(9, 4), 16);
                    UInt32 genSl2 = Checksum(pnum, actSl1);
                    if (genSl2 != actSl2)
                    {
                        throw new LicenseCheckException(LicenseCheckResult.InvalidLicense);
                    }
                }
                catch (LicenseCheckException e)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    throw new LicenseCheckException(e.Message, LicenseCheckResult.Error);
                }
            }
            catch (LicenseCheckException ex)
            {
                result = ex.Result;
                errorText = ex.Message;
            }
            catch (Exception ex)
            {
                result = LicenseCheckResult.Error;
                errorText = ex.Message;
            }
            return result;
		}

		/// <summary>
		/// Exception to indicate a license violation.
		/// </summary>
		private class LicenseCheckException : Exception
		{
			/// <summary>
			/// The result, indicating the type of license error.
			/// </summary>
			private LicenseCheckResult _result = LicenseCheckResult.Error;

			/// <summary>
			/// Create a new exception object.
			/// </summary>
			/// <param name="message">The message.</param>
			/// <param name="result">The result type.</param>
			internal LicenseCheckException(string message, LicenseCheckResult result) : base(message)
			{
				_result = result;
			}

			/// <summary>
			/// Create a new exception object with no message.
			/// </summary>
			/// <param name="result">The result.</param>
			internal LicenseCheckException(LicenseCheckResult result) : this("", result)
			{
			}

			/// <summary>
			/// The result type.
			/// </summary>
			public LicenseCheckResult Result
			{
				get { return _result; }
			}
		}

		/// <summary>
		/// Create a checksum.
		/// </summary>
		/// <param name="dwParam1">The seed to use.</param>
		/// <param name="dwParam2">The base for the secret.</param>
		/// <returns>The checksum.</returns>
 		private static UInt32 Checksum ( UInt32 dwParam1, UInt32 dwParam2 )
		{
			UInt32 dwChk1;
			UInt32 dwChk2;
			UInt32 dwChk;
			ushort wWord = LOWORD(dwParam1);
			dwChk2 = (UInt32)(~(((wWord & 0x000F)<<4) +
				((wWord & 0x00F0)<<8) +
				((wWord & 0x00F0)>>3) +
				((wWord & 0x0F00)>>7) +
				((wWord & 0xF000)>>1)) * 41895L);
			wWord = LOWORD(dwParam2);
			dwChk1 = (UInt32)(~(((wWord & 0x000F)<<4) +
				((wWord & 0x00F0)<<8) +
				((wWord & 0x00F0)>>3) +
				((wWord & 0x0F00)>>7) +
				((wWord & 0xF000)>>1)) * 14938L);
 			dwChk = (UInt32)((long)(dwParam1 ^ dwParam2) ^ HIWORD(dwParam1)>>1 ^ dwChk1 ^ HIWORD(dwParam2)<<1 ^ dwChk2);
			return dwChk & 0xffff;
		}

        /// <summary>
        /// Get the LOWORD from an integer..
        /// </summary>
        /// <param name="param">The int.</param>
        /// <returns>The low word.</returns>
        private static ushort LOWORD(UInt32 param)
        {
            return (ushort)(param & 0xffff);
        }

        /// <summary>
        /// Get the HIWORD from an integer.
        /// </summary>
        /// <param name="param">The int.</param>
        /// <returns>The high word</returns>
        private static ushort HIWORD(UInt32 param)
        {
            return (ushort)((param & 0xffff0000) >> 16);
        }
	}
}
