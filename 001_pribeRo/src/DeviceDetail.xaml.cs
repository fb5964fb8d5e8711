using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SQLite;
using Syncfusion.XForms.PopupLayout;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceDetail : BackButtonContentPage
    {
        public EventHandler DeviceChanged;

        public EventHandler UserDissmis;

        public DeviceDetail()
        { 
            InitializeComponent();
            btnPin.Clicked += (sender, e) => popupLayout1.Show();
            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
            // The template is given as a factory, so each popup display builds a fresh grid with
            // its own Entry instead of reusing one shared view.
            popupLayout1.PopupView.ContentTemplate = new DataTemplate(LoadDataTemplate);
            BindingContext = DeviceManager.SelectedDevice;
        }

        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            btnCancel.IsEnabled = false;
            UserDissmis?.Invoke(BindingContext, EventArgs.Empty);
            await Navigation.PopAsync();
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            btnSave.IsEnabled = false;
            DeviceChanged?.Invoke(BindingContext, EventArgs.Empty);
            await Navigation.PopAsync();
        }

        private object LoadDataTemplate()
        {
            //Grid za sadržaj popup-a
            var grid = new Grid();
            //se separira u rowove i kolone
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Two equal star columns split the width in half, label left and entry right.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            //grid se puni sa views-ovima, prvi view je na koordinatama 0:0, drugi na koordinatama 0:1,...
            grid.Children.Add(new Label { Text = "Lozinka:",Margin=new Thickness(20, 10, 20, 0)}, 0, 0);
            var passwordEntry = new Entry { StyleId="serverUrl", TextColor = Color.FromRgba(0, 0, 0, 1), VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 20,0), BackgroundColor = Color.Transparent,  FontSize = 12 };
            // The binding has no explicit source, so it resolves against the popup's inherited
            // binding context, which is set to the selected device in the constructor.
            passwordEntry.SetBinding(Entry.TextProperty, "Login");
            grid.Children.Add(passwordEntry, 1, 0);
           
            return grid;

        }
    }

}
