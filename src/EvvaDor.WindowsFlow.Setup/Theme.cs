/*
 * Shared colours, fonts and styling helpers for the setup window. All of them are static readonly
 * and created once, so every control uses the same instances; disposing one of the fonts would
 * affect every control using it. StyleButtons gives the chosen buttons the accent style, then
 * walks the whole control tree and makes each remaining non-flat button secondary. Buttons that
 * are already flat count as styled and are left alone. StyleGrid sets a grid's colours and sizes,
 * and PagesControl is a TabControl whose page area covers the whole control.
 */
namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Spójny wygląd okna: własna paleta, jasny zestaw kontrolek i proste przyciski zamiast
/// domyślnych systemowych z efektem 3D. Reguły zbiorcze (<see cref="StyleButtons"/>,
/// <see cref="StyleGrid"/>) zamiast edycji dziesiątek pojedynczych kontrolek.
/// </summary>
static class Theme
{
    // Nawigacja po lewej jest ciemna, treść i modalne okna pozostają jasne
    public static readonly Color NavBack = Color.FromArgb(30, 41, 59);
    public static readonly Color NavActive = Color.FromArgb(51, 65, 85);
    public static readonly Color NavMuted = Color.FromArgb(148, 163, 184);
    public static readonly Color Accent = Color.FromArgb(37, 99, 235);
    public static readonly Color AccentHover = Color.FromArgb(29, 78, 216);
    public static readonly Color ContentBack = Color.FromArgb(248, 250, 252);
    public static readonly Color Surface = Color.White;
    public static readonly Color Border = Color.FromArgb(226, 232, 240);
    public static readonly Color BorderStrong = Color.FromArgb(203, 213, 225);
    public static readonly Color Hover = Color.FromArgb(241, 245, 249);
    public static readonly Color Text = Color.FromArgb(15, 23, 42);
    public static readonly Color Muted = Color.FromArgb(100, 116, 139);
    public static readonly Color Success = Color.FromArgb(21, 128, 61);
    public static readonly Color Warning = Color.FromArgb(180, 83, 9);
    public static readonly Color Danger = Color.FromArgb(185, 28, 28);
    public static readonly Color NoticeBack = Color.FromArgb(255, 251, 235);
    public static readonly Color NoticeText = Color.FromArgb(120, 53, 15);
    public static readonly Color Selection = Color.FromArgb(219, 234, 254);

    public static readonly Font BaseFont = new("Segoe UI", 9f);
    public static readonly Font TitleFont = new("Segoe UI", 16f, FontStyle.Bold);
    public static readonly Font SectionFont = new("Segoe UI", 10f, FontStyle.Bold);
    public static readonly Font StrongFont = new("Segoe UI", 9f, FontStyle.Bold);

    /// <summary>
    /// Nagłówek strony: duży, ciemny tekst u góry strony.
    /// </summary>
    public static Label PageTitle(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Top,
        AutoSize = true,
        Font = TitleFont,
        ForeColor = Text,
        Padding = new Padding(0, 0, 0, 10)
    };

    /// <summary>Przycisk akcji głównej - jeden na okno.</summary>
    public static void Primary(Button button)
    {
        Base(button);
        button.ForeColor = Color.White;
        // A disabled primary button shows BorderStrong grey. The EnabledChanged handler below
        // keeps the colour in sync, for example while the login dialog disables its button during
        // sign-in.
        button.BackColor = button.Enabled ? Accent : BorderStrong;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = AccentHover;
        button.FlatAppearance.MouseDownBackColor = AccentHover;
        button.EnabledChanged += (_, _) => button.BackColor = button.Enabled ? Accent : BorderStrong;
    }

    /// <summary>Przycisk drugorzędny - nie konkuruje z akcją główną.</summary>
    public static void Secondary(Button button)
    {
        Base(button);
        button.ForeColor = Text;
        button.BackColor = Surface;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = BorderStrong;
        button.FlatAppearance.MouseOverBackColor = Hover;
        button.FlatAppearance.MouseDownBackColor = Border;
    }

    static void Base(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
        // Only auto-sized buttons get horizontal padding, which widens them. Fixed-size buttons
        // keep their width.
        if (button.AutoSize) button.Padding = new Padding(8, 0, 8, 0);
        // Only the height is constrained, to at least 30; a width of 0 leaves the width free.
        button.MinimumSize = new Size(0, 30);
    }

    /// <summary>
    /// Przycisk <paramref name="primary"/> dostaje akcent; każdy pozostały, nieostylowany przycisk
    /// w kontrolce staje się drugorzędny.
    /// </summary>
    public static void StyleButtons(Control root, params Button[] primary)
    {
        foreach (var button in primary) Primary(button);
        // Primary has already made these buttons flat, so the FlatStyle check in StyleRemaining
        // would skip them anyway. The set also excludes them explicitly.
        StyleRemaining(root, new HashSet<Button>(primary));
    }

    static void StyleRemaining(Control parent, HashSet<Button> skip)
    {
        foreach (Control control in parent.Controls)
        {
            // Any button with FlatStyle.Flat is skipped, such as the profile card's own action
            // button, so styling done elsewhere is not overwritten.
            if (control is Button button && !skip.Contains(button) && button.FlatStyle != FlatStyle.Flat)
                Secondary(button);
            // Recurses into every control, buttons included, so buttons inside nested panels are
            // reached.
            StyleRemaining(control, skip);
        }
    }

    public static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Surface;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.GridColor = Border;
        // Only horizontal lines separate rows; there are no vertical lines.
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        // With header visual styles enabled, WinForms ignores the header colours below, so they
        // must be disabled first.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 34;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Hover;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
        // Using Hover as the selection colour keeps header cells from changing colour when they
        // are selected.
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Hover;
        grid.ColumnHeadersDefaultCellStyle.Font = StrongFont;
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        grid.DefaultCellStyle.BackColor = Surface;
        grid.DefaultCellStyle.ForeColor = Text;
        grid.DefaultCellStyle.SelectionBackColor = Selection;
        grid.DefaultCellStyle.SelectionForeColor = Text;
        grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        grid.AlternatingRowsDefaultCellStyle.BackColor = ContentBack;
        grid.RowTemplate.Height = 30;
        grid.AllowUserToResizeRows = false;
    }

    /// <summary>
    /// Maps an outcome to a text colour: true gives Success, false gives Danger, and null (no
    /// result) gives the normal Text colour.
    /// </summary>
    public static Color Result(bool? ok) => ok == true ? Success : ok == false ? Danger : Text;
}

/// <summary>
/// TabControl, który obsługuje <c>TCM_ADJUSTRECT</c> sam, bez wywołania procedury bazowej:
/// prostokąt stron nie jest zmniejszany o pasek zakładek i ramkę, więc obszar strony
/// zajmuje całą kontrolkę.
/// </summary>
sealed class PagesControl : TabControl
{
    const int TCM_ADJUSTRECT = 0x1328;

    protected override void WndProc(ref Message m)
    {
        // Outside the designer, the message is answered here and the base procedure is skipped, so
        // the rectangle is never shrunk for the tab strip. In design mode tabs behave normally.
        if (m.Msg == TCM_ADJUSTRECT && !DesignMode)
        {
            m.Result = (IntPtr)1;
            return;
        }
        base.WndProc(ref m);
    }
}
