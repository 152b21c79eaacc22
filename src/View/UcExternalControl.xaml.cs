/*
 * Declares two enums for the view layer: ButtonType lists four button presentations, and SortWay
 * chooses between automatic sorting and none.
 */
using System.Windows.Controls;
using System.Windows;
using System.Timers;
using NLog;
using CefSharp;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using Point = System.Windows.Point;
using Label = System.Windows.Controls.Label;
using DataGridCell = System.Windows.Controls.DataGridCell;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using Sphecidae.Core;
using Main.handler;


namespace Main.View
{
    public enum ButtonType
    {
        Normal, Icon, Text, IconText
    }

    public enum SortWay
    {
        /// <summary>
        /// The values have no explicit numbers, so IsAutoSort is 0, NotSort is 1, and
        /// default(SortWay) is IsAutoSort.
        /// </summary>
        IsAutoSort, NotSort
    }
}
