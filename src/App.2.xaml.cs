using WelbeZo.Core;
using System.Windows;
using System.Windows.Threading;

namespace WelbeZo;

public partial class App : System.Windows.Application { }
