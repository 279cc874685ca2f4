/*
 * Gives WPF and WinForms text boxes a cut, copy, paste and select-all context menu whose labels
 * follow Words.Tr. On the WPF side, Register hooks the Loaded event of every TextBoxBase, Attach
 * adds a menu only where none exists, and Build wires command items to that box. The WinForms
 * Strip finds its target box when clicked. Both menu kinds relabel themselves each time they open,
 * so a language switch shows on the next open.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WindowsClipboard = System.Windows.Forms.Clipboard;

namespace PCOptimizer;

/// <summary>
/// Standard edit actions for every editable text surface.
/// </summary>
internal static class LocalizedEditMenu
{
    /// <summary>
    /// Set as the Tag of every menu Build creates.
    /// </summary>
    const string Marker = "pco-edit-menu";
    /// <summary>
    /// Keeps Register from adding the class handler more than once.
    /// </summary>
    static bool registered;

    /// <summary>
    /// The order is fixed: 0 cut, 1 copy, 2 paste, 3 select all. Both Refresh overloads read the
    /// labels by these positions.
    /// </summary>
    internal static string[] Labels(bool tr) => tr
        ? ["Kes", "Kopyala", "Yapıştır", "Tümünü seç"]
        : ["Cut", "Copy", "Paste", "Select all"];

    /// <summary>Every WPF editor gets a translated menu as it appears, unless
    /// it already has one.</summary>
    internal static void Register()
    {
        if (registered) return;
        registered = true;
        // A class handler runs for every TextBoxBase instance, such as TextBox and RichTextBox, as
        // each one loads.
        EventManager.RegisterClassHandler(typeof(TextBoxBase),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                if (s is TextBoxBase box) Attach(box);
            }));
    }

    internal static void Attach(TextBoxBase box)
    {
        // A menu already set on the box by its own markup or code is left untouched.
        if (box.ContextMenu is null) box.ContextMenu = Build(box);
    }

    internal static ContextMenu Build(TextBoxBase box)
    {
        var menu = new ContextMenu { Tag = Marker };
        // CommandTarget ties each command to this box, not to whichever element has focus.
        MenuItem item(RoutedUICommand command, string gesture) => new()
        {
            Command = command, CommandTarget = box, InputGestureText = gesture
        };
        menu.Items.Add(item(ApplicationCommands.Cut, "Ctrl+X"));
        menu.Items.Add(item(ApplicationCommands.Copy, "Ctrl+C"));
        menu.Items.Add(item(ApplicationCommands.Paste, "Ctrl+V"));
        menu.Items.Add(new Separator());
        menu.Items.Add(item(ApplicationCommands.SelectAll, "Ctrl+A"));
        Refresh(menu);
        // Relabels on every open, so a language change made after the menu was built is picked up.
        menu.Opened += (_, _) => Refresh(menu);
        return menu;
    }

    internal static void Refresh(ContextMenu menu)
    {
        var l = Labels(Words.Tr);
        // OfType skips the Separator, so the four MenuItems line up with Labels indices 0 to 3.
        var items = menu.Items.OfType<MenuItem>().ToArray();
        items[0].Header = l[0];
        items[1].Header = l[1];
        items[2].Header = l[2];
        items[3].Header = l[3];
    }

    /// <summary>Translated edit menu for WinForms text boxes; its items act on
    /// the box that opened it.</summary>
    internal static ContextMenuStrip Strip()
    {
        var strip = new ContextMenuStrip();
        // Read at click time, so one strip can serve several boxes. With no source box, the
        // handlers do nothing.
        System.Windows.Forms.TextBoxBase? source() => strip.SourceControl as System.Windows.Forms.TextBoxBase;
        var cut = new ToolStripMenuItem { ShortcutKeyDisplayString = "Ctrl+X" };
        var copy = new ToolStripMenuItem { ShortcutKeyDisplayString = "Ctrl+C" };
        var paste = new ToolStripMenuItem { ShortcutKeyDisplayString = "Ctrl+V" };
        var all = new ToolStripMenuItem { ShortcutKeyDisplayString = "Ctrl+A" };
        strip.Items.AddRange([cut, copy, paste, new ToolStripSeparator(), all]);
        cut.Click += (_, _) => source()?.Cut();
        copy.Click += (_, _) => source()?.Copy();
        paste.Click += (_, _) => source()?.Paste();
        all.Click += (_, _) => source()?.SelectAll();
        strip.Opening += (_, _) => Refresh(strip, cut, copy, paste, all);
        Refresh(strip, cut, copy, paste, all);
        return strip;
    }

    static void Refresh(ContextMenuStrip strip, ToolStripMenuItem cut, ToolStripMenuItem copy,
        ToolStripMenuItem paste, ToolStripMenuItem all)
    {
        var l = Labels(Words.Tr);
        cut.Text = l[0];
        copy.Text = l[1];
        paste.Text = l[2];
        all.Text = l[3];
        var box = strip.SourceControl as System.Windows.Forms.TextBoxBase;
        // Example: a read-only box with text selected gets copy and select all enabled, but cut
        // and paste disabled.
        var selected = box is not null && box.SelectionLength > 0;
        var editable = box is not null && !box.ReadOnly;
        cut.Enabled = selected && editable;
        copy.Enabled = selected;
        // A failed clipboard probe keeps paste enabled.
        paste.Enabled = editable && SafeHasText();
        all.Enabled = box is { TextLength: > 0 };
    }

    static bool SafeHasText()
    {
        // ContainsText throws ExternalException when the clipboard cannot be opened.
        try { return WindowsClipboard.ContainsText(); }
        catch (ExternalException) { return true; }
    }
}
