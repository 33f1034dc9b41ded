// Stand-in for Telerik's WPF controls: maps the XAML namespace that the views declare
// (xmlns:telerik) onto the stand-in classes in Telerik.Windows.Controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsPrefix("http://schemas.telerik.com/2008/xaml/presentation", "telerik")]
