using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LuchRenderPlugin
{
    public static class ApiKeyManager
    {
        private static string GetKeyFilePath()
        {
            string roamingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LuchRender");
            Directory.CreateDirectory(roamingFolder);
            return Path.Combine(roamingFolder, "apikey.txt");
        }

        public static string GetKey()
        {
            string path = GetKeyFilePath();
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }

        public static void ShowWindow()
        {
            Window window = new Window
            {
                Title = "Luch Render - API Ключ",
                Width = 350,
                SizeToContent = SizeToContent.Height,
                MinHeight = 150,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = Brushes.WhiteSmoke
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(15) };
            
            Label lbl = new Label { Content = "Введите ваш API ключ:", Margin = new Thickness(0, 0, 0, 5) };
            panel.Children.Add(lbl);

            TextBox txtKey = new TextBox { Text = GetKey(), Height = 25, Margin = new Thickness(0, 0, 0, 15), Padding = new Thickness(2) };
            panel.Children.Add(txtKey);

            Button btnSave = new Button { Content = "Сохранить", Height = 30, Width = 100, HorizontalAlignment = HorizontalAlignment.Right };
            btnSave.Click += (s, e) =>
            {
                File.WriteAllText(GetKeyFilePath(), txtKey.Text.Trim());
                MessageBox.Show("API ключ успешно сохранен!", "Luch Render", MessageBoxButton.OK, MessageBoxImage.Information);
                window.Close();
            };
            panel.Children.Add(btnSave);

            window.Content = panel;
            window.ShowDialog();
        }
    }
}
