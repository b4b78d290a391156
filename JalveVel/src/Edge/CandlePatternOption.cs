using System;
using System.ComponentModel;
using System.Xml.Serialization;
using JalveVel.Core.Localization;


namespace JalveVel.Edge
{
    class CandleOptionsConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                CandlePatternOption option = value as CandlePatternOption;
                if (option != null)
                {
                    // The text form joins range, average and factor with commas; the converter
                    // only writes this form.
                    return option.Range + "," + option.Average + "," + option.Factor;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    [TypeConverter(typeof(CandleOptionsConverter))]
    public class CandlePatternOption : ICloneable
    {

        public enum OptionsType
        {
            /// <summary>
            /// Real body is long when it's longer than the Average Real Body given the factor.
            /// </summary>
            BodyLong,

            /// <summary>
            /// Real body is very long when it's longer than the Average Real Body given the factor.
            /// </summary>
            BodyVeryLong,

            /// <summary>
            /// Real body is short when it's longer than the Average Real Body given the factor.
            /// </summary>
            BodyShort,

            /// <summary>
            /// Real body is like a doji when it's shorter than the Average Real Body given the factor.
            /// </summary>
            BodyDoji,

            /// <summary>
            /// Real body is long when it's longer than the Average Real Body given the factor.
            /// </summary>
            ShadowLong,

            /// <summary>
            /// Real body is very long when it's longer than the Average Real Body given the factor.
            /// </summary>
            ShadowVeryLong,

            /// <summary>
            /// Real body is short when it's longer than the Average Real Body given the factor.
            /// </summary>
            ShadowShort,

            /// <summary>
            /// Real body is like a doji when it's shorter than the Average Real Body given the factor.
            /// </summary>
            ShadowVeryShort,

            Near,
            Far,
            Equal
        }

        public enum RangeType
        {
            /// <summary>
            /// Range of the real body is the open to close.
            /// </summary>
            RealBody,

            /// <summary>
            /// Range of the real body is the hgih to low range.
            /// </summary>
            HighLow,

            /// <summary>
            /// Range of the real body is the hgih-middle (body high) to close
            /// and open to low-mdidle (body low).
            /// </summary>
            Shadows,
        }


        public CandlePatternOption()
        {
        }

        public CandlePatternOption(RangeType rangeType, int average, double factor)
        {
            this.rangeType = rangeType;

            this.average = average;

            this.factor = factor;
        }

        CandlePatternOption.RangeType rangeType;

        /// <summary>
        /// The range of body. Can "Real Body", "High - Low" or "Shadow"
        /// </summary>
        public CandlePatternOption.RangeType Range
        {
            get { return this.rangeType; }
            set { this.rangeType = value; }
        }

        /// <summary>
        /// Ten bars and a factor of 1.0 are the defaults when the parameterless constructor is
        /// used.
        /// </summary>
        int average = 10;

        /// <summary>
        /// Specifies the period used to establish a trend.
        /// </summary>
        public int Average
        {
            get { return this.average; }
            set { this.average = value; }
        }

        double factor = 1.0;

        /// <summary>
        /// Factor.
        /// </summary>
        public double Factor
        {
            get { return this.factor; }
            set { this.factor = value; }
        }

        public override bool Equals(object obj)
        {
            bool result = false;
            CandlePatternOption castObj = obj as CandlePatternOption;
            if (castObj != null)
                if (this.rangeType == castObj.rangeType)
                    if (this.Average == castObj.Average)
                        if (this.Factor == castObj.Factor)
                        {
                            result = true;
                        }

            return result;
        }

        public override int GetHashCode()
        {
            // Equal options can hash differently since this uses reference hashing, so they won't
            // match as dictionary or set keys.
            return base.GetHashCode();
        }

        public static bool operator ==(CandlePatternOption a, CandlePatternOption b)
        {
            // Uses object.Equals so two nulls compare equal and one null compares unequal without
            // throwing.
            return object.Equals(a, b);
        }

        public static bool operator !=(CandlePatternOption a, CandlePatternOption b)
        {
            return !object.Equals(a, b);
        }

        public Object Clone()
        {
            // All fields are value types, so the shallow copy is independent of the source.
            return MemberwiseClone();
        }
    }


}
