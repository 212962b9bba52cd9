/*
 * Keeps the render-service key as trimmed plain text in a file under the user's roaming
 * application-data folder, and offers a small modal WPF dialog to edit it. GetKeyFilePath is
 * shared by reading and saving, and it ensures the folder exists first. GetKey pre-fills the
 * dialog's text box. The Save handler writes the trimmed text back and closes the dialog.
 * ShowWindow returns only once the dialog is gone.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace LuchRenderPlugin
{
    public static class ApiKeyManager
    {
        private static string GetKeyFilePath()
        {
            // Создаем папку в AppData: C:\Users\Name\AppData\Roaming\LuchRender
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LuchRender");
            // CreateDirectory does nothing when the folder already exists. Calling it on every
            // lookup is therefore harmless, and the later WriteAllText always finds its folder.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "apikey.txt");
        }

        public static string GetKey()
        {
            string path = GetKeyFilePath();
            // A missing file means no key has been saved yet, so callers get an empty string
            // rather than an exception.
            if (!File.Exists(path)) return string.Empty;
            // Saving also trims, so a stray newline added by hand-editing the file is dropped and
            // both paths agree on the value.
            return File.ReadAllText(path).Trim();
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
                WindowStyle = WindowStyle.ToolWindow, // Убираем кнопки развернуть/свернуть
                Background = Brushes.WhiteSmoke
            };

            StackPanel stack = new StackPanel { Margin = new Thickness(15) };
            
            Label label = new Label { Content = "Введите ваш API ключ:", Margin = new Thickness(0, 0, 0, 5) };
            stack.Children.Add(label);

            TextBox textBox = new TextBox 
            { 
                Text = GetKey(), 
                Height = 25, 
                Margin = new Thickness(0, 0, 0, 15),
                Padding = new Thickness(2)
            };
            stack.Children.Add(textBox);

            Button saveBtn = new Button 
            { 
                Content = "Сохранить", 
                Height = 30, 
                Width = 100, 
                HorizontalAlignment = HorizontalAlignment.Right 
            };
            saveBtn.Click += (s, e) =>
            {
                File.WriteAllText(GetKeyFilePath(), textBox.Text.Trim());
                MessageBox.Show("API ключ успешно сохранен!", "Luch Render", MessageBoxButton.OK, MessageBoxImage.Information);
                window.Close();
            };
            stack.Children.Add(saveBtn);

            window.Content = stack;
            // ShowDialog blocks until the window closes. Closing it from the title bar skips the
            // Save handler and leaves the file as it was.
            window.ShowDialog();
        }
    }
}
