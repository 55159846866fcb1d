/*
 * Holds one multi-select option's label and checked state, as kept in Data.OptionsSelectMulti.
 */
using System.Windows;
using System;
using System.Windows.Controls;
using System.Windows.Automation.Peers;

namespace TordeTec
{
    public class OptionSelectMulti
    {
        public string Name { get; set; }
        public Boolean Checked { get; set; }
    }
}
