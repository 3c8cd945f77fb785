// Stand-in for the Eto.Mac types that the generated registrar (part 006) names. These machines have neither
// the macOS runtime nor Eto.Mac; each type is an empty wrapper over a native handle, with the constructor
// the registrar calls, on the common base NativeObjectBase.
using System;
using ObjCRuntime;

namespace Eto.Mac
{
    /// <summary>
    /// This stub is an empty class, whereas in Eto.Mac it is an NSApplicationDelegate that handles
    /// the application's events.
    /// </summary>
    public class AppDelegate : NativeObjectBase { }
}

namespace Eto.Mac.Drawing
{
    public class EtoFontManager : NativeObjectBase { public EtoFontManager(NativeHandle handle) : base(handle) { } }
    public class EtoLayoutManager : NativeObjectBase { }
    public class IconFrameHandler
    {
        public class LazyImageRep : NativeObjectBase { }
    }
}

namespace Eto.Mac.Forms
{
    public class ColorWindowDelegate : NativeObjectBase { }
    public class DialogHandler
    {
        public class EtoDialogWindow : NativeObjectBase { public EtoDialogWindow(NativeHandle handle) : base(handle) { } }
    }
    public class EtoContentView : NativeObjectBase { public EtoContentView(NativeHandle handle) : base(handle) { } }
    public class EtoDragSource : NativeObjectBase { }
    public class EtoPanel : NativeObjectBase { }
    /// <summary>
    /// This stub holds only the handle, whereas in Eto.Mac EtoWindow is an NSWindow subclass
    /// carrying Eto's window behaviour.
    /// </summary>
    public class EtoWindow : NativeObjectBase { public EtoWindow(NativeHandle handle) : base(handle) { } }
    public class FontDialogHelper : NativeObjectBase { }
    public class MacFieldEditor : NativeObjectBase { public MacFieldEditor(IntPtr handle) : base(handle) { } }
    public class MacModal : NativeObjectBase { }
    public class MacPanelView : NativeObjectBase { public MacPanelView(IntPtr handle) : base(handle) { } }
    public class MessageBoxHandler
    {
        public class CancelView : NativeObjectBase { }
    }
    public class MouseDelegate : NativeObjectBase { }
    public class ObserverHelper : NativeObjectBase { }
    public class PixelLayoutHandler
    {
        public class PixelLayoutView : NativeObjectBase { }
    }
    public class SavePanelDelegate : NativeObjectBase { }
    public class TableLayoutHandler
    {
        public class EtoTableLayoutView : NativeObjectBase { public EtoTableLayoutView(NativeHandle handle) : base(handle) { } }
    }
    public class TaskbarHandler
    {
        public class ProgressImageView : NativeObjectBase { }
    }
    public class TrayIndicatorHandler
    {
        public class TrayAction : NativeObjectBase { }
    }
}

namespace Eto.Mac.Forms.Cells
{
    public class CheckBoxCellHandler
    {
        public class CellView : NativeObjectBase { public CellView(IntPtr handle) : base(handle) { } }
        public class EtoButton : NativeObjectBase { public EtoButton(IntPtr handle) : base(handle) { } }
    }
    public class ComboBoxCellHandler
    {
        public class CellView : NativeObjectBase { public CellView(IntPtr handle) : base(handle) { } }
        public class EtoCell : NativeObjectBase { public EtoCell(IntPtr handle) : base(handle) { } }
        public class EtoPopUpButton : NativeObjectBase { public EtoPopUpButton(IntPtr handle) : base(handle) { } }
    }
    public class CustomCellHandler
    {
        public class EtoCustomCellView : NativeObjectBase { }
    }
    public class DrawableCellHandler
    {
        public class EtoCell : NativeObjectBase { public EtoCell(IntPtr handle) : base(handle) { } }
        public class EtoCellValue : NativeObjectBase { public EtoCellValue(IntPtr handle) : base(handle) { } }
        public class EtoCellView : NativeObjectBase { public EtoCellView(IntPtr handle) : base(handle) { } }
    }
    public class EtoCellTextField : NativeObjectBase { public EtoCellTextField(IntPtr handle) : base(handle) { } }
    public class ImageTextCellHandler
    {
        public class CellView : NativeObjectBase { public CellView(IntPtr handle) : base(handle) { } }
    }
    public class ImageViewCellHandler
    {
        public class EtoCell : NativeObjectBase { public EtoCell(IntPtr handle) : base(handle) { } }
        public class EtoImageView : NativeObjectBase { public EtoImageView(IntPtr handle) : base(handle) { } }
    }
    public class ProgressCellHandler
    {
        public class EtoCell : NativeObjectBase { public EtoCell(IntPtr handle) : base(handle) { } }
    }
    public class TextBoxCellHandler
    {
        public class CellView : NativeObjectBase { public CellView(IntPtr handle) : base(handle) { } }
    }
}

namespace Eto.Mac.Forms.Controls
{
    public class CalendarHandler
    {
        public class EtoDatePicker : NativeObjectBase { }
    }
    public class CheckBoxHandler
    {
        public class EtoCheckBoxButton : NativeObjectBase { }
        public class EtoCheckCenteredButtonCell : NativeObjectBase { }
    }
    public class ColorPickerHandler
    {
        public class EtoColorWell : NativeObjectBase { }
    }
    public class ComboBoxHandler
    {
        public class EtoCell : NativeObjectBase { }
        public class EtoComboBox : NativeObjectBase { public EtoComboBox(IntPtr handle) : base(handle) { } }
    }
    public class DateTimePickerHandler
    {
        public class EtoDatePicker : NativeObjectBase { }
    }
    public class DrawableHandler
    {
        public class EtoDrawableView : NativeObjectBase { public EtoDrawableView(NativeHandle handle) : base(handle) { } }
    }
    public class DropDownHandler
    {
        public class EtoPopUpButton : NativeObjectBase { public EtoPopUpButton(IntPtr handle) : base(handle) { } }
        public class EtoPopUpButtonCell : NativeObjectBase { }
        public class MenuDelegate : NativeObjectBase { }
    }
    public class EtoBackgroundView : NativeObjectBase { public EtoBackgroundView(NativeHandle handle) : base(handle) { } }
    public class EtoButton : NativeObjectBase { public EtoButton(IntPtr handle) : base(handle) { } }
    public class EtoButtonCell : NativeObjectBase { public EtoButtonCell(IntPtr handle) : base(handle) { } }
    public class EtoCenteredButtonCell : NativeObjectBase { }
    public class EtoFormatter : NativeObjectBase { }
    public class EtoGridScrollView : NativeObjectBase { }
    public class EtoLabel : NativeObjectBase { }
    public class EtoLabelFieldCell : NativeObjectBase { public EtoLabelFieldCell(IntPtr handle) : base(handle) { } }
    public class EtoScrollView : NativeObjectBase { }
    public class EtoSecureTextFieldCell : NativeObjectBase { }
    public class EtoTableHeaderView : NativeObjectBase { public EtoTableHeaderView(IntPtr handle) : base(handle) { } }
    public class EtoTextAreaDelegate : NativeObjectBase { }
    public class EtoTextField : NativeObjectBase { public EtoTextField(IntPtr handle) : base(handle) { } }
    public class EtoTextFieldCell : NativeObjectBase { public EtoTextFieldCell(NativeHandle handle) : base(handle) { } }
    public class EtoTextView : NativeObjectBase { }
    public class ExpanderHandler
    {
        public class NSExpanderView : NativeObjectBase { public NSExpanderView(IntPtr handle) : base(handle) { } }
    }
    public class GridViewHandler
    {
        public class EtoTableDelegate : NativeObjectBase { }
        public class EtoTableView : NativeObjectBase { }
        public class EtoTableViewDataSource : NativeObjectBase { }
    }
    public class GroupBoxHandler
    {
        public class EtoBox : NativeObjectBase { }
        public class EtoContentView : NativeObjectBase { public EtoContentView(NativeHandle handle) : base(handle) { } }
    }
    public class ImageViewHandler
    {
        public class EtoImageView : NativeObjectBase { }
    }
    public class LinkButtonHandler
    {
        public class EtoLinkLabel : NativeObjectBase { }
    }
    public class ListBoxHandler
    {
        public class EtoDataSource : NativeObjectBase { }
        public class EtoDelegate : NativeObjectBase { }
        public class EtoListBoxTableView : NativeObjectBase { public EtoListBoxTableView(IntPtr handle) : base(handle) { } }
    }
    public class MacEventView : NativeObjectBase { public MacEventView(IntPtr handle) : base(handle) { } }
    public class MacImageData : NativeObjectBase { public MacImageData(IntPtr handle) : base(handle) { } }
    public class MacImageListItemCell : NativeObjectBase { public MacImageListItemCell(IntPtr handle) : base(handle) { } }
    public class MacImageTextView : NativeObjectBase { public MacImageTextView(IntPtr handle) : base(handle) { } }
    public class NumericStepperHandler
    {
        public class EtoNumberFormatter : NativeObjectBase { }
        public class EtoNumericStepperView : NativeObjectBase { }
        public class EtoStepper : NativeObjectBase { }
        public class EtoTextField : NativeObjectBase { public EtoTextField(IntPtr handle) : base(handle) { } }
    }
    public class PanelHandler
    {
        public class EtoPanelView : NativeObjectBase { public EtoPanelView(NativeHandle handle) : base(handle) { } }
    }
    public class PasswordBoxHandler
    {
        public class EtoSecureTextField : NativeObjectBase { public EtoSecureTextField(IntPtr handle) : base(handle) { } }
    }
    public class ProgressBarHandler
    {
        public class EtoSlider : NativeObjectBase { public EtoSlider(IntPtr handle) : base(handle) { } }
    }
    public class RadioButtonHandler
    {
        public class EtoRadioButton : NativeObjectBase { }
        public class EtoRadioCenteredButtonCell : NativeObjectBase { }
    }
    public class ScrollableHandler
    {
        public class EtoDocumentView : NativeObjectBase { public EtoDocumentView(NativeHandle handle) : base(handle) { } }
        public class EtoScrollView : NativeObjectBase { }
    }
    public class SearchBoxHandler
    {
        public class EtoTextField : NativeObjectBase { public EtoTextField(IntPtr handle) : base(handle) { } }
    }
    public class SegmentedButtonHandler
    {
        public class EtoSegmentedCell : NativeObjectBase { public EtoSegmentedCell(IntPtr handle) : base(handle) { } }
        public class EtoSegmentedControl : NativeObjectBase { }
    }
    public class SliderHandler
    {
        public class EtoSlider : NativeObjectBase { public EtoSlider(IntPtr handle) : base(handle) { } }
    }
    public class SpinnerHandler
    {
        public class EtoProgressIndicator : NativeObjectBase { }
    }
    public class SplitterHandler
    {
        public class EtoSplitView : NativeObjectBase { }
        public class EtoSplitViewDelegate : NativeObjectBase { }
    }
    public class StepperHandler
    {
        public class EtoStepper : NativeObjectBase { }
    }
    public class TabControlHandler
    {
        public class EtoTabView : NativeObjectBase { }
    }
    public class TabPageHandler
    {
        public class EtoTabViewItem : NativeObjectBase { }
    }
    public class TreeGridViewHandler
    {
        public class EtoDataSource : NativeObjectBase { }
        public class EtoOutlineDelegate : NativeObjectBase { }
        public class EtoOutlineView : NativeObjectBase { public EtoOutlineView(IntPtr handle) : base(handle) { } }
        public class EtoTreeItem : NativeObjectBase { public EtoTreeItem(IntPtr handle) : base(handle) { } }
    }
    public class TreeViewHandler
    {
        public class EtoDataSource : NativeObjectBase { }
        public class EtoOutlineDelegate : NativeObjectBase { }
        public class EtoOutlineView : NativeObjectBase { public EtoOutlineView(IntPtr handle) : base(handle) { } }
        public class EtoTreeItem : NativeObjectBase { public EtoTreeItem(IntPtr handle) : base(handle) { } }
    }
    public class WKWebViewHandler
    {
        public class EtoNavigationDelegate : NativeObjectBase { public EtoNavigationDelegate(IntPtr handle) : base(handle) { } }
        public class EtoUIDelegate : NativeObjectBase { }
        public class EtoWebView : NativeObjectBase { public EtoWebView(IntPtr handle) : base(handle) { } }
        public class PrintHelper : NativeObjectBase { }
        public class ScriptMessageHandler : NativeObjectBase { }
    }
}

namespace Eto.Mac.Forms.Menu
{
    public class ContextHandler : NativeObjectBase { }
    public class EtoMenu : NativeObjectBase { public EtoMenu(NativeHandle handle) : base(handle) { } }
    public class EtoSubMenuDelegate : NativeObjectBase { }
    public class MenuActionHandler : NativeObjectBase { }
}

namespace Eto.Mac.Forms.Printing
{
    public class PrintDialogHandler
    {
        public class SheetHelper : NativeObjectBase { }
    }
    public class PrintDocumentHandler
    {
        public class ChildPrintView : NativeObjectBase { }
        public class DrawnPrintView : NativeObjectBase { }
        public class PrintView : NativeObjectBase { public PrintView(IntPtr handle) : base(handle) { } }
        public class SheetHelper : NativeObjectBase { }
    }
}

namespace Eto.Mac.Forms.ToolBar
{
    public class DropDownToolItemHandler
    {
        public class EtoMenuToolbarItem : NativeObjectBase { }
    }
    public class ToolBarHandler
    {
        public class DividerToolbarItem : NativeObjectBase { }
        public class EtoToolbarDelegate : NativeObjectBase { }
    }
    public class ToolBarItemHandlerTarget : NativeObjectBase { }
}

namespace Eto.Mac.Threading
{
    public class ThreadHandler
    {
        public class Delegate : NativeObjectBase { }
    }
}
