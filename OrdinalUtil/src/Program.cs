/*
 * Looks up one TPM command ordinal in the ordinal table and prints its entry. The single argument
 * is read as hex when it starts with "0x", otherwise as a decimal number, and failing both as a
 * defined TPM_ORD.Ordinals name. If the argument cannot be parsed, or the table has no entry for
 * it, the program ends through ErrorHandler with the general error code. Otherwise it prints the
 * ordinal in hex with its enum name, then each public property of its TpmModes entry, and exits
 * with the success code.
 */
using System;
using System.Globalization;
using System.Reflection;
using TpmOrdinals;
using TpmUtils;

namespace OrdinalUtil
{
    /// <summary>OrdinalUtil &lt;ordinal&gt;: prints the ordinal table's entry for a command ordinal (number or TPM_ORD.Ordinals name).</summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                // Any argument count other than exactly one ends here with the usage text.
                ErrorHandler.DisplayMsgAndExit("usage: OrdinalUtil <ordinal> (a number such as 0x65, or a TPM_ORD.Ordinals name)", ErrorHandler.EXITCODE_GENERALERROR);
            }
            string arg = args[0];
            uint ordinal;
            TPM_ORD.Ordinals named;
            // For example "0x65" parses its tail "65" as hex, giving 101, and "101" parses as
            // decimal to the same value.
            bool parsed = arg.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.TryParse(arg.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ordinal)
                : uint.TryParse(arg, out ordinal);
            // This runs only when number parsing failed. Enum.TryParse also accepts comma-joined
            // names, so IsDefined rejects any result that is not one named member.
            if (!parsed && Enum.TryParse(arg, out named) && Enum.IsDefined(typeof(TPM_ORD.Ordinals), named))
            {
                ordinal = (uint)named;
                parsed = true;
            }
            TpmModes modes;
            if (!parsed || !TpmOrdinalsFactory.GetInstance().Ordinals.TryGetValue(ordinal, out modes))
            {
                ErrorHandler.DisplayMsgAndExit("bad ordinal " + arg, ErrorHandler.EXITCODE_GENERALERROR);
                // DisplayMsgAndExit is an ordinary call to the compiler, so this return is what
                // keeps the unassigned modes from being read below when parsing failed.
                return;
            }
            // Casting to the enum prints the member name, or just the number when no member has
            // that value.
            Console.WriteLine("Ordinal: 0x" + ordinal.ToString("X") + " " + (TPM_ORD.Ordinals)ordinal);
            foreach (PropertyInfo property in typeof(TpmModes).GetProperties())
            {
                Console.WriteLine(property.Name + ": " + property.GetValue(modes, null));
            }
            Environment.Exit(ErrorHandler.EXITCODE_SUCCESS);
        }
    }
}
