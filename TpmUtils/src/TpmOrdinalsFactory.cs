/*
 * Builds a single shared lookup table that maps TPM command ordinals, held as uint keys, to
 * TpmModes records. The private constructor fills the dictionary with one Add call per ordinal.
 * Each call passes eight booleans, a DURATION value and a trailing group of four or six booleans,
 * sometimes followed by an integer. GetInstance creates the factory on its first call and returns
 * the stored object on later calls. Callers read entries through the Ordinals property, which
 * hands out the very dictionary the constructor filled, so a change made through it is seen by
 * every later caller.
 */
namespace TpmUtils
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds the ordinal-to-TpmModes table. Its only constructor is private, so code outside the
    /// class gets the table through GetInstance and never builds a second copy of it.
    /// </summary>
    public class TpmOrdinalsFactory
    {
        //The tpmOrdinalsFactory object
        private static TpmOrdinalsFactory _tpmOrdinalsFactory = null;
        /// <summary>
        /// Keyed by the full 32-bit ordinal value, so a lookup must pass the exact uint the table
        /// was filled with: 0x4000000A and 0x0A are different keys. Dictionary.Add throws
        /// ArgumentException when a key is already present. Each new ordinal must therefore be a
        /// value not listed yet, or the constructor throws and nothing is stored.
        /// </summary>
        private Dictionary<uint, TpmModes> _ordinals = new Dictionary<uint, TpmModes>();
        /// <summary>
        /// Uses three call shapes for TpmModes: thirteen arguments (eight booleans, duration, four
        /// booleans), fifteen (six trailing booleans), or sixteen (six trailing booleans plus an
        /// integer). The shorter shapes leave the remaining values to TpmModes itself. Adding a row
        /// means choosing the shape whose trailing values the entry needs. If any Add throws, the
        /// exception leaves GetInstance before the static field is assigned, so each later call
        /// rebuilds the table and fails the same way.
        /// </summary>
        private TpmOrdinalsFactory()
        {
            
            //Added all ordinals to the ordinals Dictionary. 
            //Please refer to TPM spec (CP1.2 - Page 268..471)

            _ordinals.Add(0x7A, new TpmModes(true, true, false, false, false, false, true, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            // Thirteen-argument shape with a short duration, so TpmModes supplies every value
            // after the four trailing booleans. Of those four, only the last is true, as in most
            // short entries below.
            _ordinals.Add(0x2B, new TpmModes(false, true, false, false, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Matches the entry for 0x33 argument for argument, and both carry the integer 2 where
            // most sixteen-argument rows carry 1. Each Add still builds its own TpmModes object,
            // so editing one row leaves the other unchanged.
            _ordinals.Add(0x32, new TpmModes(true, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 2));

            _ordinals.Add(0x33, new TpmModes(true, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 2));

            // Fifteen-argument shape whose four middle trailing booleans are
            // false,false,false,false then true,false. The entry for 0xB4 has the same trailing
            // group, while most fifteen-argument rows set the fourth trailing flag to true.
            _ordinals.Add(0x52, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, false, true, false));

            // Sixteen-argument row whose first boolean is true and whose second and third are
            // false. Among the rows with a first boolean of true, this is the only one with that
            // start.
            _ordinals.Add(0x0C, new TpmModes(true, false, false, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            // Differs from the 0x32 and 0x33 rows only in its first boolean, which is false here.
            // It also carries the integer 2 rather than 1.
            _ordinals.Add(0x0F, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 2));

            // Same leading flags as 0x0F, but with a long duration and the integer 1 in place of
            // 2. Duration and that final integer are separate arguments, so each can change
            // without touching the booleans.
            _ordinals.Add(0x0E, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x10, new TpmModes(false, true, false, false, false, false, true, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));
            
            // Shares its whole argument list with 0x1C. The rows for 0x12, 0x29 and 0x31 keep the
            // same booleans but use medium or long durations instead of short.
            _ordinals.Add(0x1D, new TpmModes(false, true, false, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Matches 0x1B and 0x3D exactly: sixteen arguments, medium duration, trailing integer
            // 1. The row for 0x13 keeps the same first eight booleans but switches to a long
            // duration and sets its first trailing boolean to true.
            _ordinals.Add(0x24, new TpmModes(false, true, false, true, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x1B, new TpmModes(false, true, false, true, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            // One of the few rows whose first trailing boolean is true. The others are 0x1F, 0x20,
            // 0x41, 0x79 and 0x53, each with a medium or long duration.
            _ordinals.Add(0x13, new TpmModes(false, true, false, true, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                        , true, false, false, true, true, false, 1));

            _ordinals.Add(0x12, new TpmModes(false, true, false, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true));

            _ordinals.Add(0x1C, new TpmModes(false, true, false, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // The only row whose four trailing booleans are all true. It uses the
            // thirteen-argument shape with a long duration.
            _ordinals.Add(0x53, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , true, true, true, true));

            _ordinals.Add(0x2A, new TpmModes(false, true, true, false, false, false, true, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            // A short-duration row with only the second leading boolean set. The rows for 0xD1,
            // 0x19, 0xDD, 0xE0, 0x40 and 0x66 share its leading flags and trailing group.
            _ordinals.Add(0xDC, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Long-duration row with the third and fifth leading booleans set. It has the same
            // flags as the many short rows such as 0x46 and 0x47, and differs from them only in
            // duration.
            _ordinals.Add(0x78, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , false, false, false, true));

            // Part of a group of identical thirteen-argument rows (0x2C, 0x2D, 0x2E and 0x8D)
            // whose four trailing booleans are all false. All these rows also set the second,
            // fourth and eighth leading flags.
            _ordinals.Add(0x2C, new TpmModes(false, true, false, true, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x28, new TpmModes(true, true, false, false, false, false, true, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            // Long-duration row with the third, fourth and fifth leading booleans set and a true
            // final trailing flag. The 0x80 row keeps these flags, adds the sixth one and uses a
            // short duration.
            _ordinals.Add(0x7F, new TpmModes(false, false, true, true, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , false, false, false, true));

            // Sixteen-argument row with a long duration, the first trailing boolean true and the
            // integer 1. It shares its leading flags with the short row for 0x10, which uses the
            // thirteen-argument shape instead.
            _ordinals.Add(0x1F, new TpmModes(false, true, false, false, false, false, true, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                        , true, false, false, true, true, false, 1));

            _ordinals.Add(0x29, new TpmModes(false, true, false, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , false, false, false, true));

            _ordinals.Add(0x31, new TpmModes(false, true, false, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , false, false, false, true));

            // Sixteen-argument form, while its neighbour 0xD5 has the same eight leading flags and
            // duration but only four trailing booleans. Which shape is used decides whether the
            // fifth and sixth trailing values and the integer are passed explicitly.
            _ordinals.Add(0xD4, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0xD5, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, true));

            // Identical to the 0xD2 row. The 0xDB row keeps the fifth leading flag, drops the
            // second and uses a short duration.
            _ordinals.Add(0xD8, new TpmModes(false, true, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, true));

            _ordinals.Add(0xD2, new TpmModes(false, true, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, true));

            _ordinals.Add(0xDB, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));
            
            _ordinals.Add(0xD1, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0xD6, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, true));

            _ordinals.Add(0x1A, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x19, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Short row with the third, fifth and eighth leading booleans set. The 0x7C row
            // repeats it exactly, and 0x5D adds the sixth leading flag.
            _ordinals.Add(0x5E, new TpmModes(false, false, true, false, true, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x5C, new TpmModes(false, true, false, false, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x7E, new TpmModes(false, true, false, false, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Fifteen-argument row whose trailing group reads false,true,true,true,true,false.
            // 0xBA and 0x96 use the same trailing group, but their leading flags differ from this
            // row's.
            _ordinals.Add(0x11, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true, true, false));

            // One of only two sixteen-argument rows whose sixth trailing boolean is true, the
            // other being 0x41. The fifteen-argument row for 0xB9 also ends its trailing group
            // with true.
            _ordinals.Add(0xE6, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, false, false, true, true, true, 1));

            _ordinals.Add(0x22, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0xE7, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , false, false, false, true));

            // Shares its full argument list with 0x65, 0x54, 0x0A, 0xC8, 0x5A, 0x99 and the four
            // 0xA0 to 0xA3 rows. Medium and long variants of the same flags appear for 0x97, 0x98
            // and 0x50.
            _ordinals.Add(0x14, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            // The only row whose first six leading booleans are all true. Its seventh and eighth
            // are false, and it has a medium duration with trailing flags false,true,true,true.
            _ordinals.Add(0xAA, new TpmModes(true, true, true, true, true, true, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, true, true, true));

            _ordinals.Add(0xBA, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true, true, false));

            _ordinals.Add(0x5D, new TpmModes(false, false, true, false, true, true, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Identical to the 0xB5 row, with all four trailing booleans false. 0x2F and 0x30 add
            // the eighth leading flag, and 0xB7 and 0xB6 switch to a medium duration.
            _ordinals.Add(0x85, new TpmModes(false, false, true, true, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            // Matches the 0x83 row exactly. 0x82 drops the second leading flag and uses a short
            // duration.
            _ordinals.Add(0x86, new TpmModes(false, true, true, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, false));

            _ordinals.Add(0x82, new TpmModes(false, false, true, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x83, new TpmModes(false, true, true, true, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, false));

            _ordinals.Add(0x65, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x66, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Thirteen-argument row with a medium duration and all trailing booleans false. It
            // shares the leading flags of rows such as 0x16 and 0x3C, which use the
            // sixteen-argument shape instead.
            _ordinals.Add(0x64, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, false));

            _ordinals.Add(0x8C, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x21, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x46, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x54, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0xF1, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0xDD, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x97, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, true, true, true));

            _ordinals.Add(0x23, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x2E, new TpmModes(false, true, false, true, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0xB7, new TpmModes(false, false, true, true, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, false));

            // Fifteen-argument row with a medium duration whose trailing group ends
            // true,true,true. The 0xB8 row has the same leading flags but ends true,true,false.
            _ordinals.Add(0xB9, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, true, true, true));

            // Medium-duration row with the first trailing boolean true and the integer 1. The 0x41
            // row repeats it but also sets the sixth trailing boolean.
            _ordinals.Add(0x20, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , true, false, false, true, true, false, 1));

            _ordinals.Add(0x41, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , true, false, false, true, true, true, 1));

            _ordinals.Add(0xB5, new TpmModes(false, false, true, true, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x2D, new TpmModes(false, true, false, true, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x2F, new TpmModes(false, false, true, true, true, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            // Thirteen-argument row with a long duration and both the first and last trailing
            // booleans true. Its leading flags match the sixteen-argument 0x7A and 0x28 rows.
            _ordinals.Add(0x79, new TpmModes(true, true, false, false, false, false, true, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , true, false, false, true));

            _ordinals.Add(0x25, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, true, true, false, 1));

            // Differs from the identical 0xCF and 0xCD rows only in its seventh leading boolean,
            // which is false here.
            _ordinals.Add(0xCC, new TpmModes(false, true, true, false, true, true, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0xCF, new TpmModes(false, true, true, false, true, true, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            // Identical to the 0xCE row: short duration, with the second, sixth and seventh
            // leading flags set.
            _ordinals.Add(0xD0, new TpmModes(false, true, false, false, false, true, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0xCD, new TpmModes(false, true, true, false, true, true, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0xCE, new TpmModes(false, true, false, false, false, true, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x0A, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x0B, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x5B, new TpmModes(false, true, false, false, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Sixteen-argument row whose fifth trailing boolean is false while its fourth is true.
            // This pattern does not appear in any other sixteen-argument row.
            _ordinals.Add(0x81, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true, false, false, 1));

            _ordinals.Add(0x7D, new TpmModes(false, true, false, false, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x6E, new TpmModes(false, true, false, false, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0xC8, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x15, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, false, false, true));

            // Identical to 0x72. 0x6F changes the trailing group to false,true,true,true, and 0x71
            // to false,false,false,true.
            _ordinals.Add(0x70, new TpmModes(false, false, true, false, true, true, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, false, true));

            _ordinals.Add(0x6F, new TpmModes(false, false, true, false, true, true, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x72, new TpmModes(false, false, true, false, true, true, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, false, true));

            _ordinals.Add(0x16, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x3E, new TpmModes(false, true, true, true, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0xDE, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Shares its argument list with 0x2F: short duration, all trailing booleans false.
            _ordinals.Add(0x30, new TpmModes(false, false, true, true, true, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x7C, new TpmModes(false, false, true, false, true, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0xDF, new TpmModes(false, true, false, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0xE0, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Sixteen-argument row with a short duration and a first boolean of true. Most rows
            // with a first boolean of true use a medium duration.
            _ordinals.Add(0xE8, new TpmModes(true, true, false, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x5A, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x40, new TpmModes(false, true, false, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Short row with the third to sixth leading booleans set and a true final trailing
            // flag.
            _ordinals.Add(0x80, new TpmModes(false, false, true, true, true, true, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0xB6, new TpmModes(false, false, true, true, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, false));

            _ordinals.Add(0xB8, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, true, true, false));

            // Fifteen-argument row with a medium duration and the trailing group
            // false,false,false,false,true,false. It shares its leading flags with 0xB7 and 0xB6.
            _ordinals.Add(0xB4, new TpmModes(false, false, true, true, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                                , false, false, false, false, true, false));

            _ordinals.Add(0x98, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, true, true, true));

            _ordinals.Add(0x17, new TpmModes(false, true, false, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x3D, new TpmModes(false, true, false, true, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x50, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                        , false, true, true, true));

            _ordinals.Add(0x3F, new TpmModes(false, true, true, false, true, true, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x74, new TpmModes(false, false, true, false, true, true, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x8D, new TpmModes(false, true, false, true, false, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x71, new TpmModes(false, false, true, false, true, true, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0x75, new TpmModes(false, false, true, false, false, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Short thirteen-argument row with the second, third, fourth, sixth and eighth leading
            // booleans set and all trailing flags false.
            _ordinals.Add(0x9A, new TpmModes(false, true, true, true, false, true, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, false));

            _ordinals.Add(0x73, new TpmModes(false, true, true, false, true, true, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            _ordinals.Add(0xA2, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0xA3, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0xA0, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0xA1, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x3C, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x99, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            _ordinals.Add(0x47, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                                , false, false, false, true));

            // Long-duration row with the trailing group false,true,false,true. That group is
            // otherwise used only by the short 0x70 and 0x72 rows.
            _ordinals.Add(0x0D, new TpmModes(false, true, false, false, true, false, false, true, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_LONG
                                                                                , false, true, false, true));

            _ordinals.Add(0x96, new TpmModes(false, false, true, false, true, false, false, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true, true, false));

            _ordinals.Add(0xF2, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            _ordinals.Add(0x1E, new TpmModes(false, true, true, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));

            // Sixteen-argument row with the first two leading booleans set, a medium duration and
            // the integer 1. It matches 0x7A except for the eighth leading flag, which is false
            // here.
            _ordinals.Add(0x18, new TpmModes(true, true, false, false, false, false, true, false, TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_MEDIUM
                                                                        , false, false, false, true, true, false, 1));
            #region TSS Ordinals

            // Its key lies far above the one-byte ordinals used earlier, yet it sits in the same
            // dictionary and is found only by that exact 32-bit value. It matches the row for
            // 0x4000000B argument for argument.
            _ordinals.Add(0x4000000A, new TpmModes(false, false,true,true, true,false,false,false,TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            // Repeats the arguments of the row above. Dictionary.Add still treats it as a separate
            // key, so both entries exist side by side.
            _ordinals.Add(0x4000000B, new TpmModes(false, false,true,true,true,false,false,false,TpmOrdinals.DataEnum.TPM_CONSTANT.DURATION.TPM_DURATION_TYPE_SHORT
                                                                        , false, true, true, true));

            #endregion
        }

        //singelton implementation
        public static TpmOrdinalsFactory GetInstance()
        {
            // Builds the table only when no instance is stored yet. On later calls this test is
            // false and the constructor does not run again.
            if (_tpmOrdinalsFactory == null) {
                // Stores the new instance only after the constructor has added every row. A
                // failing Add therefore leaves the field null rather than holding a half-filled
                // table.
                _tpmOrdinalsFactory = new TpmOrdinalsFactory();
            }
            // Returns the stored instance. Every caller that reaches this line gets the same
            // object, and through it the same dictionary.
            return _tpmOrdinalsFactory;
        }
        
        /// <summary>
        /// Returns the dictionary object itself rather than a copy. Entries that callers add,
        /// remove or replace through it change the table for every other user of GetInstance.
        /// </summary>
        public Dictionary<uint, TpmModes> Ordinals { get { return _ordinals; } }

    }
}
