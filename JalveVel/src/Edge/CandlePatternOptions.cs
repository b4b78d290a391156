/*
 * Collects eleven candle-pattern threshold settings, each a CandlePatternOption read through its
 * Range, Average and Factor, and pushes them into the TA library's Core. The constructor fills
 * every slot with a default, and the properties let callers replace whole options. toTALib then
 * copies all eleven into the library, converting each range type through ERToTA. Because
 * SetCandleSettings is a static call on Core, the values live in the library rather than in this
 * object. The last instance to call toTALib therefore wins, and toTALib has to run before any
 * library call that should see these settings.
 */
using System;
using TicTacTec.TA.Library;

namespace JalveVel.Edge
{
    public class CandlePatternOptions
    {
        /// <summary>
        /// Every field is read unconditionally in toTALib, so none may be null at that point; a
        /// null assigned through a property causes a NullReferenceException when the settings are
        /// pushed.
        /// </summary>
        private CandlePatternOption bodyLongOption;
        private CandlePatternOption bodyVeryLongOption;
        private CandlePatternOption bodyShortOption;
        private CandlePatternOption bodyDojiOption;
        private CandlePatternOption shadowLongOption;
        private CandlePatternOption shadowVeryLongOption;
        private CandlePatternOption shadowShortOption;
        private CandlePatternOption shadowVeryShortOption;
        private CandlePatternOption nearOption;
        private CandlePatternOption farOption;
        private CandlePatternOption equalOption;

        // Constructor with defaults
        public CandlePatternOptions()
        {
            // Each default is built from a range type and two numbers; bodyLongOption and
            // bodyShortOption receive identical arguments, so they start out the same and differ
            // only if a caller replaces one of them.
            bodyLongOption = new CandlePatternOption(CandlePatternOption.RangeType.RealBody, 10, 1);
            bodyVeryLongOption = new CandlePatternOption(CandlePatternOption.RangeType.RealBody, 10, 3);
            bodyShortOption = new CandlePatternOption(CandlePatternOption.RangeType.RealBody, 10, 1);
            // Unlike the body-length defaults above, the doji default, like the very-short-shadow
            // one below, measures against RangeType.HighLow rather than RealBody.
            bodyDojiOption = new CandlePatternOption(CandlePatternOption.RangeType.HighLow,10, 0.1);
            shadowLongOption = new CandlePatternOption(CandlePatternOption.RangeType.RealBody, 0, 1);
            shadowVeryLongOption = new CandlePatternOption(CandlePatternOption.RangeType.RealBody, 0, 2);
            // This is the only default that uses RangeType.Shadows.
            shadowShortOption = new CandlePatternOption(CandlePatternOption.RangeType.Shadows, 10, 1);
            shadowVeryShortOption = new CandlePatternOption(CandlePatternOption.RangeType.HighLow, 10, 0.1);
            // The near, far and equal defaults all use HighLow with the same second argument and
            // differ only in the third.
            nearOption = new CandlePatternOption(CandlePatternOption.RangeType.HighLow,5, 0.2);
            farOption = new CandlePatternOption(CandlePatternOption.RangeType.HighLow, 5, 0.6);
            equalOption = new CandlePatternOption(CandlePatternOption.RangeType.HighLow, 5, 0.05);

        }

        public CandlePatternOption BodyLongOption { get => bodyLongOption; set => bodyLongOption = value; }
        public CandlePatternOption BodyVeryLongOption { get => bodyVeryLongOption; set => bodyVeryLongOption = value; }
        public CandlePatternOption BodyShortOption { get => bodyShortOption; set => bodyShortOption = value; }
        public CandlePatternOption BodyDojiOption { get => bodyDojiOption; set => bodyDojiOption = value; }
        public CandlePatternOption ShadowLongOption { get => shadowLongOption; set => shadowLongOption = value; }
        public CandlePatternOption ShadowVeryLongOption { get => shadowVeryLongOption; set => shadowVeryLongOption = value; }
        public CandlePatternOption ShadowShortOption { get => shadowShortOption; set => shadowShortOption = value; }
        public CandlePatternOption ShadowVeryShortOption { get => shadowVeryShortOption; set => shadowVeryShortOption = value; }
        public CandlePatternOption NearOption { get => nearOption; set => nearOption = value; }
        public CandlePatternOption FarOption { get => farOption; set => farOption = value; }
        public CandlePatternOption EqualOption { get => equalOption; set => equalOption = value; }

        /// <summary>
        /// Writes all eleven settings in a fixed order, one SetCandleSettings call per
        /// CandleSettingType; each option's Range goes through ERToTA, while Average and Factor are
        /// passed on unchanged.
        /// </summary>
        internal void toTALib()
        {
            // For each of the options, marshal the data to TicTacTec's structure
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.BodyLong, ERToTA(bodyLongOption.Range), bodyLongOption.Average, bodyLongOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.BodyVeryLong, ERToTA(bodyVeryLongOption.Range), bodyVeryLongOption.Average, bodyVeryLongOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.BodyShort, ERToTA(bodyShortOption.Range), bodyShortOption.Average, bodyShortOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.BodyDoji, ERToTA(bodyDojiOption.Range), bodyDojiOption.Average, bodyDojiOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.ShadowLong, ERToTA(shadowLongOption.Range), shadowLongOption.Average, shadowLongOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.ShadowVeryLong, ERToTA(shadowVeryLongOption.Range), shadowVeryLongOption.Average, shadowVeryLongOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.ShadowShort, ERToTA(shadowShortOption.Range), shadowShortOption.Average, shadowShortOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.ShadowVeryShort, ERToTA(shadowVeryShortOption.Range), shadowVeryShortOption.Average, shadowVeryShortOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.Near, ERToTA(nearOption.Range), nearOption.Average, nearOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.Far, ERToTA(farOption.Range), farOption.Average, farOption.Factor);
            TicTacTec.TA.Library.Core.SetCandleSettings(TicTacTec.TA.Library.Core.CandleSettingType.Equal, ERToTA(equalOption.Range), equalOption.Average, equalOption.Factor);
        }

        /// <summary>
        /// Maps this assembly's range enumeration onto the library's RangeType member by member:
        /// HighLow to HighLow, RealBody to RealBody and Shadows to Shadows.
        /// </summary>
        internal static TicTacTec.TA.Library.Core.RangeType ERToTA(CandlePatternOption.RangeType range)
        {
            // This HighLow starting value is what comes back for any enumeration value the switch
            // does not list, for example a numeric cast outside the three members.
            TicTacTec.TA.Library.Core.RangeType r = TicTacTec.TA.Library.Core.RangeType.HighLow;
            switch (range)
            {
                case CandlePatternOption.RangeType.HighLow:
                    r = TicTacTec.TA.Library.Core.RangeType.HighLow;
                    break;
                case CandlePatternOption.RangeType.RealBody:
                    r = TicTacTec.TA.Library.Core.RangeType.RealBody;
                    break;
                case CandlePatternOption.RangeType.Shadows:
                    r = TicTacTec.TA.Library.Core.RangeType.Shadows;
                    break;
            }
            return r;
        }
    }
}
