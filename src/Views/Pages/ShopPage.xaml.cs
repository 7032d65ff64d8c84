/*
 * Code-behind for a page that only loads its XAML markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace LiveAIHost.Views.Pages
{
    internal partial class ShopPage : Page
    {
        public ShopPage()
        {
            InitializeComponent();
        }
    }
}
