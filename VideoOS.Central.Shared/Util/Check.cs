/*
 * Stand-in for the server's licence key check. The code base holds no key algorithm, so this
 * check refuses every key: it returns 0 licensed servers, and the server runs on its trial.
 * No key passes it, and none is to be made for it.
 */
using System;

namespace VideoOS.Central.Util
{
	public class Check
	{
		/// <summary>
		/// The number of servers the key licenses for the product code: always 0.
		/// </summary>
		public int LicensCheck(string licenseKey, int productCode)
		{
			return 0;
		}
	}
}
