using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// CommunityToolkit.Mvvm.ComponentModelを継承したクラス
    /// </summary>
    [INotifyPropertyChanged]
    public partial class ViewModel
    {
    }
}
