/*
 * A take parameter's text value, empty by default, plus an updated flag.
 */
using System;

namespace SuperWingman.Models.TakeListModel
{
    public class TakeParameterValue
    {
        public bool Updated { get; set; }
        public string ParameterValue { get; set; } = String.Empty;
    }
}
