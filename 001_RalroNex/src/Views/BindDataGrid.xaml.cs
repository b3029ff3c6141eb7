/*
 * Builds a page whose binding context is itself and fills its public datagrids list with eight
 * hard-coded Card rows during construction, so bindings declared against the page can read them.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalroNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BindDataGrid : ContentPage
    {
        /// <summary>
        /// The setter raises no change notification, and a List does not report additions, so
        /// reassigning or adding to this list later does not update existing bindings.
        /// </summary>
        public IList<Card> datagrids { get; set; }
        public BindDataGrid()
        {
            // The page elements are created first, and bindings resolve only once the binding
            // context is set at the end of the constructor.
            InitializeComponent();
            datagrids = new List<Card>();
            // The eight rows run Plan1 to Plan8; charges rise from 1500 to 1503, and Plan4 to
            // Plan8 all share 1503.
            datagrids.Add(new Card()
            {
                PlanName = "Plan1",
                Charges = "1500",
                TotalDays = "50",
                DaysInWeek = "22"
            });

            datagrids.Add(new Card()
            {
                PlanName = "Plan2",
                Charges = "1501",
                TotalDays = "50",
                DaysInWeek = "22"
            });

            datagrids.Add(new Card()
            {
                PlanName = "Plan3",
                Charges = "1502",
                TotalDays = "50",
                DaysInWeek = "22"
            });
            datagrids.Add(new Card()
            {
                PlanName = "Plan4",
                Charges = "1503",
                TotalDays = "50",
                DaysInWeek = "22"
            });

            datagrids.Add(new Card()
            {
                PlanName = "Plan5",
                Charges = "1503",
                TotalDays = "50",
                DaysInWeek = "22"
            });
            datagrids.Add(new Card()
            {
                PlanName = "Plan6",
                Charges = "1503",
                TotalDays = "50",
                DaysInWeek = "22"
            });

            datagrids.Add(new Card()
            {
                PlanName = "Plan7",
                Charges = "1503",
                TotalDays = "50",
                DaysInWeek = "22"
            });
            datagrids.Add(new Card()
            {
                PlanName = "Plan8",
                Charges = "1503",
                TotalDays = "50",
                DaysInWeek = "22"
            });

            // This is set after the list is filled, so bindings see all eight rows on their first
            // read.
            this.BindingContext = this;

        }

        /// <summary>
        /// All values are stored as text, so numeric sorting or arithmetic on Charges or the day
        /// counts would need parsing first.
        /// </summary>
        public class Card
        {
            public string PlanName { get; set; }
            public string Charges { get; set; }
            public string TotalDays { get; set; }
            public string DaysInWeek { get; set; }
        }
    }
}
