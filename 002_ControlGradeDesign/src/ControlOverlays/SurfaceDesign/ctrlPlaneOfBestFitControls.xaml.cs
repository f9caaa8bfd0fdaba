/*
 * Code-behind for the plane-of-best-fit settings panel. It exposes DesignParameters and two
 * strip-section display flags as dependency properties for binding, and raises BestFitAppliedEvent
 * when Apply is clicked. It also opens a modal slope-change help window that edits the same
 * DesignParameters object directly; the values that window changes are restored when it is not
 * confirmed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;

namespace ControlOverlays.SurfaceDesign;

public partial class ctrlPlaneOfBestFitControls : UserControl
{
    public ctrlPlaneOfBestFitControls()
    {
        InitializeComponent();
    }

    public SurfaceDesignParameters DesignParameters
    {
        get { return (SurfaceDesignParameters) GetValue(DesignParametersProperty); }
        set { SetValue(DesignParametersProperty, value); }
    }

    /// <summary>
    /// Defaults to null; buttonSlopeChange_Click dereferences it, so it must be bound before that
    /// button is used.
    /// </summary>
    public static readonly DependencyProperty DesignParametersProperty =
        DependencyProperty.Register(nameof(DesignParameters), typeof(SurfaceDesignParameters),
            typeof(ctrlPlaneOfBestFitControls), new UIPropertyMetadata(null));

    public bool ShowStripSectionParameters
    {
        get { return (bool) GetValue(ShowStripSectionParametersProperty); }
        set { SetValue(ShowStripSectionParametersProperty, value); }
    }

    public static readonly DependencyProperty ShowStripSectionParametersProperty =
        DependencyProperty.Register(nameof(ShowStripSectionParameters), typeof(bool),
            typeof(ctrlPlaneOfBestFitControls), new UIPropertyMetadata(false));

    public bool ShowStripSectionOutlines
    {
        get { return (bool) GetValue(ShowStripSectionOutlinesProperty); }
        set { SetValue(ShowStripSectionOutlinesProperty, value); }
    }

    public static readonly DependencyProperty ShowStripSectionOutlinesProperty =
        DependencyProperty.Register(nameof(ShowStripSectionOutlines), typeof(bool),
            typeof(ctrlPlaneOfBestFitControls), new UIPropertyMetadata(false));

    private void buttonApply_Click(object sender, RoutedEventArgs e)
    {
        // Raised with empty EventArgs; when nothing is subscribed, the click does nothing.
        if (BestFitAppliedEvent != null)
        {
            BestFitAppliedEvent(this, new EventArgs());
        }
    }

    public event EventHandler BestFitAppliedEvent;

    private void buttonSlopeChange_Click(object sender, RoutedEventArgs e)
    {
        // The values are saved before the dialog opens because the dialog binds to
        // DesignParameters itself and edits it in place. LimitSlopeRate is forced on while the
        // dialog is open.
        bool originalLimitSlopeRate = DesignParameters.LimitSlopeRate;
        DesignParameters.LimitSlopeRate = true;
        WindowHelpWithSlopeChange windowModal = new WindowHelpWithSlopeChange();
        windowModal.Owner = Window.GetWindow(this);
        windowModal.DataContext = DesignParameters;
        double distance = DesignParameters.SlopeRateUpperDistanceMeters;
        double deflection = DesignParameters.SlopeRateUpperDeflection;

        //poke to cause update
        DesignParameters.SlopeRateUpperDistanceMeters += 1;
        DesignParameters.SlopeRateUpperDistanceMeters = distance;

        bool? result = windowModal.ShowDialog();
        // Cancel and close (false or null) both restore the saved distance, deflection and
        // LimitSlopeRate. Only a true result keeps the dialog's edits, including LimitSlopeRate
        // staying on.
        if (result != true)
        {
            DesignParameters.SlopeRateUpperDistanceMeters = distance;
            DesignParameters.SlopeRateUpperDeflection = deflection;
            DesignParameters.LimitSlopeRate = originalLimitSlopeRate;
        }
    }
}
