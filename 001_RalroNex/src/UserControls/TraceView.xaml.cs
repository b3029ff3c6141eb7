/*
 * Connects a SkiaSharp GL canvas to a view model that is looked up through the Xamarin.Forms
 * DependencyService. Paint events go to the view model's PaintCanvasCommand, and any exception
 * while painting is logged as an error. Touch events pass through a TouchHandler, which calls back
 * into UpdateUserInteraction, and that forwards each interaction to the view model's
 * UpdatedUserInteraction command.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SkiaSharp.Views.Forms;

using RalroNex.Services;
using RalroNex.ViewModels;
using RalroNex.Models.UserInteraction;
using RalroNex.Models;
using RalroNex.ViewModels.Interfaces;

namespace RalroNex.UserControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TraceView : ContentView
    {
        private IActorSystemService _actorSystem;
        private TouchHandler _touchHandler;
        public TraceView()
        {
            InitializeComponent();

            _actorSystem = DependencyService.Get<IActorSystemService>();

            // Both handlers below cast this to the concrete TraceViewViewModel, so the registered
            // implementation must be that type.
            BindingContext = DependencyService.Get<ITraceViewViewModel>();

            // The handler calls UpdateUserInteraction with each UserInteraction it builds from
            // touch events.
            _touchHandler = new TouchHandler(UpdateUserInteraction);
        }

        private void TraceViewOnCanvasViewPaintSurface(object sender, SKPaintGLSurfaceEventArgs e)
        {
            try
            {
                TraceViewViewModel vm = (TraceViewViewModel)BindingContext;
                if (vm.PaintCanvasCommand.CanExecute(e))
                {
                    vm.PaintCanvasCommand.Execute(e);
                }
            }
            catch (Exception ex)
            {
                // Paint failures, including a failed cast, are logged rather than thrown out of
                // the render callback.
                _actorSystem.Log(Services.Messages.SEVERITY.Error, ex.ToString(), null);
            }
        }

        private void OnTouchEffectAction(object sender, SKTouchEventArgs args)
        {
            _touchHandler?.OnTouchEffectAction(sender, args);
        }

        private void UpdateUserInteraction(UserInteraction userInteraction)
        {
            TraceViewViewModel vm = (TraceViewViewModel)BindingContext;
            // When the command refuses, the interaction is dropped silently.
            if (vm.UpdatedUserInteraction.CanExecute(userInteraction))
            {
                vm.UpdatedUserInteraction.Execute(userInteraction);
            }
        }
    }
}
