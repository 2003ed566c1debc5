using System.Windows;

namespace TorveLia.Client.Windows;

public partial class App : Application;
