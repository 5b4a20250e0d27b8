/*
 * Avalonia application class: Initialize adds the Fluent theme and registers the SelBrush
 * converter resource. Once the framework is ready, a desktop lifetime gets a new MainWindow as its
 * main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace XboardVpn;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // 模式按钮的背景：选中高亮，未选中透明
        Resources["SelBrush"] = new FuncValueConverter<bool, IBrush>(
            selected => selected ? new SolidColorBrush(Color.FromRgb(0x3D, 0x5A, 0xFE)) : Brushes.Transparent);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window here. Any other lifetime leaves MainWindow
        // unset.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
