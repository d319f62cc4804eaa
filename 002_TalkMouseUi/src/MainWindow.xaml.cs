using System.Windows;

namespace TalkMouseUi
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // App.xaml's StartupUri creates this window at launch; it is hidden at construction.
            this.Hide();
        }
    }
}
