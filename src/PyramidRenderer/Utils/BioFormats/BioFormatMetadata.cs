/*
 * Collects the string value or values that share one metadata key and parses them on demand. An
 * instance starts holding a single string and switches to a list on the second Add, so scalar and
 * array requests behave differently depending on how many values have been added. The scalar
 * parsers read the single value or the first list entry, and the array parsers require the list
 * form. Doubles are parsed with any number style and invariant culture, while ints and longs use
 * the default Int32 and Int64 parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace PyramidRenderer.Utils.BioFormats
{
    public class BioFormatMetadata
    {
        /// <summary>
        /// Holds the value while at most one has been given; it is cleared to null once the value
        /// moves into rawDataList, so at most one of the two fields is in use at a time.
        /// </summary>
        private string rawDataString = null;
        /// <summary>
        /// Null until a second value arrives; from then on it keeps every value in arrival order.
        /// </summary>
        private List<string> rawDataList = null;
        public BioFormatMetadata(string value)
        {
            rawDataString = value;
        }
        /// <summary>
        /// Trace: new("a") then Add("b") gives the list ["a","b"], and a further Add("c") appends
        /// to it. An instance built with null simply takes the first added value as its single
        /// value.
        /// </summary>
        public void Add(string value)
        {
            if (rawDataList != null)
            {
                rawDataList.Add(value);
                return;
            }
            if (rawDataString != null)
            {
                rawDataList = new List<string> { rawDataString, value };
                rawDataString = null;
                return;
            }
            rawDataString = value;
        }
        /// <summary>
        /// In single-value form a null value makes TryParse return false with 0.
        /// </summary>
        public bool TryParseInt(out int outInt)
        {
            if (rawDataList != null)
            {
                if (rawDataList.Count > 0)
                {
                    return Int32.TryParse(rawDataList[0], out outInt);              // WARNING!!! The first item has been taken if rawDataList is not empty
                }
                outInt = 0;
                return false;
            }
            return Int32.TryParse(rawDataString, out outInt);
        }
        public bool TryParseLong(out long outLong)
        {
            if (rawDataList != null)
            {
                if (rawDataList.Count > 0)
                {
                    return Int64.TryParse(rawDataList[0], out outLong);             // WARNING!!! The first item has been taken if rawDataList is not empty
                }
                outLong = 0;
                return false;
            }
            return Int64.TryParse(rawDataString, out outLong);
        }
        public bool TryParseDouble(out double outDouble)
        {
            if (rawDataList != null)
            {
                if (rawDataList.Count > 0)
                {
                    return Double.TryParse(rawDataList[0], NumberStyles.Any, CultureInfo.InvariantCulture, out outDouble);          // WARNING!!! The first item has been taken if rawDataList is not empty
                }
                outDouble = 0;
                return false;
            }
            return Double.TryParse(rawDataString, NumberStyles.Any, CultureInfo.InvariantCulture, out outDouble);
        }

        /// <summary>
        /// Succeeds only in list form, so an instance holding one value returns false and null even
        /// if that value is a valid number. One entry that fails to parse discards the whole array.
        /// </summary>
        public bool TryParseIntArray(out int[] outIntArray)
        {
            if (rawDataList == null)
            {
                outIntArray = null;
                return false;
            }
            int[] intArray = new int[rawDataList.Count];
            for (int i = 0; i < rawDataList.Count; i++)
            {
                int intValue;
                if (!Int32.TryParse(rawDataList[i], out intValue))
                {
                    outIntArray = null;
                    return false;
                }
                intArray[i] = intValue;
            }
            outIntArray = intArray;
            return true;
        }
        public bool TryParseLongArray(out long[] outLongArray)
        {
            if (rawDataList == null)
            {
                outLongArray = null;
                return false;
            }
            long[] longArray = new long[rawDataList.Count];
            for (int i = 0; i < rawDataList.Count; i++)
            {
                long longValue;
                if (!Int64.TryParse(rawDataList[i], out longValue))
                {
                    outLongArray = null;
                    return false;
                }
                longArray[i] = longValue;
            }
            outLongArray = longArray;
            return true;
        }
        public bool TryParseDoubleArray(out double[] outDoubleArray)
        {
            if (rawDataList == null)
            {
                outDoubleArray = null;
                return false;
            }
            double[] doubleArray = new double[rawDataList.Count];
            for (int i = 0; i < rawDataList.Count; i++)
            {
                double doubleValue;
                if (!Double.TryParse(rawDataList[i], NumberStyles.Any, CultureInfo.InvariantCulture, out doubleValue))
                {
                    outDoubleArray = null;
                    return false;
                }
                doubleArray[i] = doubleValue;
            }
            outDoubleArray = doubleArray;
            return true;
        }
        /// <summary>
        /// List form is only reached through Add, so it always has at least two entries here.
        /// </summary>
        public bool IsArray => rawDataList != null && rawDataList.Count > 1;
        /// <summary>
        /// Index 0 prefers the single value; every other index, and index 0 in list form, goes to
        /// the list.
        /// </summary>
        public string this[int index]
        {
            get
            {
                if (index == 0)
                {
                    if (rawDataString != null)
                    {
                        return rawDataString;
                    }
                }
                return rawDataList[index];
            }
        }
        /// <summary>
        /// Gives the single value or the first list entry, and null when neither is set.
        /// </summary>
        public override string ToString()
        {
            return rawDataString ?? rawDataList?[0];
        }
    }
}
