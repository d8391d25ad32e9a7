// Stand-in for the JudgeInfoLib serial-number licence check, which cannot be had here.
// It is a licence check: this stand-in always refuses, so no serial number passes.
namespace JudgeInfoLib
{
    public class NeoSerialNumber
    {
        /// <summary>
        /// Always false: the real check is not available, and no serial number is accepted.
        /// </summary>
        public bool IsInputSerialNumberValid(string[] serialNumber)
        {
            return false;
        }
    }
}
