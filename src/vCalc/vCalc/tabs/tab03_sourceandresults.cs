/*
 * Page that shows two fixed XAML pages in its frames. The source and results URIs are created once
 * in static fields and reused by every later instance.
 */
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using FenmeRia;

namespace vCalc.tabs;

public partial class tab03_SourceAndResults : Page
{
    private static Uri frameSource_;
    private static Uri frameResults_;

    public tab03_SourceAndResults()
    {
        InitializeComponent();

        // A null check makes the URI creation happen only for the first instance.
        if (frameSource_ == null)
            frameSource_ = new Uri("../frames/frame03 Source.xaml", UriKind.Relative);
        frameSource.Source = frameSource_;

        if (frameResults_ == null)
            frameResults_ = new Uri("../frames/frame09 Results.xaml", UriKind.Relative);
        frameResults.Source = frameResults_;
    }
}
