/*
 * Stores a filter type and one option string. The option means return_value for Minimum and
 * Maximum and operate_on for Sum and Average. FromBase and CreateBase convert between this object
 * and CaeResults.HistoryResultFilter.
 */
#pragma warning disable CS1591
//
// Python-facing read-only value object for a history output filter. Filters carry no
// identity, read and replace as whole values, and one with Type None reads back as None.
//

using System;

namespace APIs.Python
{
    public class ResultHistoryOutputFilterAPI : BaseAPI
    {
        readonly CaeResults.HistoryResultFilterTypeEnum _type;
        readonly string _option;

        [PythonAPI("The filter type: Minimum, Maximum, Sum or Average.", Returns = "str")]
        public string type => _type.ToString();

        [PythonAPI("What a Minimum or Maximum filter returns, Row or Column, the return_value argument of create_minimum_filter and create_maximum_filter; None for a Sum or Average filter.", Returns = "str or None")]
        public string return_value => IsMinMax() ? _option : null;

        [PythonAPI("What a Sum or Average filter operates on, Rows or Columns, the operate_on argument of create_sum_filter and create_average_filter; None for a Minimum or Maximum filter.", Returns = "str or None")]
        public string operate_on => !IsMinMax() ? _option : null;

        internal ResultHistoryOutputFilterAPI(CaeResults.HistoryResultFilterTypeEnum type, string option)
        {
            _type = type;
            _option = option;
        }

        /// <summary>
        /// Minimum and Maximum are the only types whose option is read as return_value; every other
        /// type reads it as operate_on.
        /// </summary>
        bool IsMinMax()
        {
            return _type == CaeResults.HistoryResultFilterTypeEnum.Minimum || _type == CaeResults.HistoryResultFilterTypeEnum.Maximum;
        }

        internal static ResultHistoryOutputFilterAPI FromBase(CaeResults.HistoryResultFilter filter)
        {
            // A missing filter and a filter of type None both come back as null, which Python sees
            // as None.
            if (filter == null || filter.Type == CaeResults.HistoryResultFilterTypeEnum.None)
            {
                return null;
            }
            return new ResultHistoryOutputFilterAPI(filter.Type, filter.Option);
        }

        internal CaeResults.HistoryResultFilter CreateBase()
        {
            // Builds a new base object on each call, so outputs never share one filter instance.
            return new CaeResults.HistoryResultFilter { Type = _type, Option = _option };
        }

        public override string ToString()
        {
            // The option label is chosen by IsMinMax, the same way the two option properties are
            // chosen.
            return "HistoryOutputFilter(type=" + StringListAPI.ToDisplayString(type) + (IsMinMax() ? ", return_value=" : ", operate_on=") + StringListAPI.ToDisplayString(_option) + ")";
        }
    }
}
