/*
 * Base view model that adds only a public parameterless constructor to NotificationObject.
 */
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    /// <summary>
    /// 通知クラス
    /// </summary>
    public class ViewModel : NotificationObject
    {
        public ViewModel()
        {
        }
    }
}
