/*
 * Checks installer input: CheckInputData accepts only strings of 4 to 20 ASCII letters or digits.
 */
using System.Text.RegularExpressions;

namespace TCMS_Client
{

    public class Util
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        public Util()
        {
        }

        public bool CheckInputData(ref string inputData)
        {
            // 半角英数字4～20桁
            string pattern = @"^[a-zA-Z0-9]{4,20}\z";

            // Because \z anchors at the very end, "abcd" followed by a newline is rejected.
            if (Regex.IsMatch(inputData, pattern))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

}
