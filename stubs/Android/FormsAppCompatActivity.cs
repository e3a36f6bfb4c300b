// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that hosts a
// Xamarin.Forms Application. LoadApplication makes the app current and shows its MainPage (again
// whenever MainPage changes); the activity's lifecycle becomes the app's Start, Sleep and Resume,
// and Back goes to the page first.
using System.ComponentModel;
using Android.App;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        Application _application;
        Platform _platform;
        bool _started;

        /// <summary>
        /// This stub never reads these two values, whereas the real activity uses these layout
        /// resources to inflate its tab layout and toolbar.
        /// </summary>
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>The platform showing this activity's pages.</summary>
        public Platform Platform => _platform;

        protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        protected void LoadApplication(Application application)
        {
            if (application == null)
                throw new System.ArgumentNullException(nameof(application));
            if (_application != null)
                _application.PropertyChanged -= OnApplicationPropertyChanged;
            _application = application;
            Application.SetCurrentApplication(application);
            application.PropertyChanged += OnApplicationPropertyChanged;
            SetMainPage();
        }

        void OnApplicationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
                SetMainPage();
        }

        void SetMainPage()
        {
            _platform ??= new Platform(this);
            _platform.SetPage(_application.MainPage);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_application == null)
                return;
            if (!_started)
                _application.SendStart();
            else
                _application.SendResume();
            _started = true;
        }

        protected override void OnResume() => base.OnResume();

        protected override void OnPause() => base.OnPause();

        protected override void OnStop()
        {
            base.OnStop();
            _application?.SendSleep();
        }

        protected override void OnDestroy()
        {
            if (_application != null)
                _application.PropertyChanged -= OnApplicationPropertyChanged;
            _platform?.Dispose();
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            if (_platform?.Page is Page page && page.SendBackButtonPressed())
                return;
            base.OnBackPressed();
        }
    }
}
