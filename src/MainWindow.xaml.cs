/*
 * Runs a wizard whose pages are shown one at a time as the only child of stackPanel, each sliding
 * in from one side. The constructor creates every page once and keeps it in ucList, so a page
 * keeps its state between visits. The pages find each other there by Name. They share state
 * through this window: proxy, IsManualProxy and ucLast. On load, the first page is the modify page
 * if InstallerHelper reports an existing install, otherwise the welcome page.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WEBSetupKB
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public enum Navigate { LeftToRight, RightToLeft }

        /// <summary>
        /// Загружаемый компонент и его индикаторы
        /// </summary>
        public class Component
        {
            public Uri Address { get; set; }
            public string Filename { get; set; }
            public string UserToken { get; set; }
            public ProgressBar progressBar { get; set; }
            public TextBlock tbPercent { get; set; }
        }

        /// <summary>
        /// Pages look each other up by these Name strings, so a renamed entry makes List.Find
        /// return null for its callers.
        /// </summary>
        public List<UserControl> ucList = new List<UserControl>();
        public List<Component> componentList = new List<Component>();
        public UserControl ucLast;
        /// <summary>
        /// Set by the proxy settings page or by the repair path, then passed to every WebClientEx
        /// the pages create; it stays null until one of them assigns it.
        /// </summary>
        public IWebProxy proxy;
        public bool IsManualProxy { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            ucList.Add(new UserControlWelcome { Name = "ucWelcome" });
            ucList.Add(new UserControlProxySettings { Name = "ucProxySettings" });
            ucList.Add(new UserControlDownload { Name = "ucDownload" });
            ucList.Add(new UserControlKBInstall { Name = "ucKBInstall" });
            ucList.Add(new UserControlModify { Name = "ucModify" });
            ucList.Add(new UserControlFinish { Name = "ucFinish" });
            ucList.Add(new UserControlExit { Name = "ucExit" });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StackPanelLoadUC(ucList.Find(x => x.Name == (InstallerHelper.IsInstalled ? "ucModify" : "ucWelcome")), Navigate.RightToLeft);
        }

        /// <summary>
        /// Смена страницы: прежняя запоминается в ucLast, новая въезжает с указанной стороны
        /// </summary>
        public void StackPanelLoadUC(UserControl uc, Navigate navigate)
        {
            // The page being replaced is remembered in ucLast; on the very first call the panel is
            // empty and ucLast stays null.
            if (stackPanel.Children.Count > 0)
            {
                ucLast = (UserControl)stackPanel.Children[0];
            }
            stackPanel.Children.Clear();
            // The page takes the panel's current rendered height so it fills the visible area.
            uc.Height = stackPanel.ActualHeight;
            stackPanel.Children.Add(uc);

            var slide = new TranslateTransform();
            uc.RenderTransform = slide;
            // Starts one panel width off-screen: with a 600-wide panel, RightToLeft animates X
            // from 600 to 0 and LeftToRight from -600 to 0, over 0.3 s.
            double from = navigate == Navigate.RightToLeft ? stackPanel.ActualWidth : -stackPanel.ActualWidth;
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from, 0, TimeSpan.FromSeconds(0.3)));
        }

        public void StackPanelInvalidate()
        {
            // Forces a new measure and a synchronous layout pass so size changes in the current
            // page apply at once.
            stackPanel.InvalidateMeasure();
            stackPanel.UpdateLayout();
        }

        public void CloseApplication()
        {
            Application.Current.Shutdown();
        }
    }
}
