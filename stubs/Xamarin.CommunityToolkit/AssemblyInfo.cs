// Stand-in for the Xamarin.CommunityToolkit package (not served here): the toolkit XAML schema, for
// the namespaces the app's XAML uses.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Effects")]
