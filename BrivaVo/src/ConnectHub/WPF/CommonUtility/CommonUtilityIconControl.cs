/*
 * A module's icon in the main window's icon column (see CommonUtilityControl.GetIconControl); the
 * module sets its content.
 */
using System.Windows.Controls;

namespace BrivaVo.CommonUtility
{
    public class CommonUtilityIconControl : UserControl
    {
    }
}
