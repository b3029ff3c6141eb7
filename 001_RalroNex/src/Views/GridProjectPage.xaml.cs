/*
 * Binds the page to the grid project model from DependencyService and tells it whether the page is
 * on screen through IsPageViewed. When the model sets RerenderGridCanvas to true, the handler
 * posts to the main thread, clears the flag and invalidates the canvas. The canvas's paint event
 * then has the model draw the grid through PaintGrid.
 */
using System.ComponentModel;
using RalroNex.ViewModels;
using RalroNex.ViewModels.Interfaces;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    /// <summary>
    /// The 3D grid measurement page: the grid canvas, the line commands and the spacings.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GridProjectPage : ContentPage
    {
        private readonly IGridProjectViewModel _viewModel;

        public GridProjectPage()
        {
            // The context is set before InitializeComponent, so the XAML bindings find the model
            // as soon as they are created.
            BindingContext = _viewModel = DependencyService.Get<IGridProjectViewModel>();
            InitializeComponent();
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.IsPageViewed = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _viewModel.IsPageViewed = false;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IGridProjectViewModel.RerenderGridCanvas) && _viewModel.RerenderGridCanvas)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Cleared before invalidating, so a later request can set it true and raise a
                    // change again; the change raised by this false is ignored by the check above.
                    _viewModel.RerenderGridCanvas = false;
                    GridCanvas.InvalidateSurface();
                });
            }
        }

        /// <summary>
        /// PaintGrid exists only on GridProjectViewModel, so the registered IGridProjectViewModel
        /// must be that class or this cast throws InvalidCastException.
        /// </summary>
        private void OnGridCanvasPaintSurface(object sender, SKPaintGLSurfaceEventArgs e)
        {
            ((GridProjectViewModel)_viewModel).PaintGrid(e.Surface.Canvas);
        }
    }
}
