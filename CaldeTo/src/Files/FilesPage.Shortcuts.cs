using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace CaldeTo.Views.Files;

public sealed partial class FilesPage : Page
{
    /// <summary>
    /// Sets up a <see cref="KeyboardAccelerator"/>,
    /// which on <see cref="KeyboardAccelerator.Invoked"/> will run the given <paramref name="action"/>.
    /// </summary>
    /// <param name="key">The <see cref="VirtualKey"/> used to invoke the given action.</param>
    /// <param name="modifiers">The additional <see cref="VirtualKeyModifiers"/> used to invoke the given action.</param>
    /// <param name="action">The <see cref="Action"/> to run when the accelerator is invoked.</param>
    private void AddShortcut(
            VirtualKey key,
            VirtualKeyModifiers modifiers,
            Action action,
            bool evenWhileTyping = false)
    {
        var accelerator = new KeyboardAccelerator {
            Key = key, Modifiers = modifiers
        };
        // The handler runs for every press, so the typing and dialog checks happen at invoke time,
        // not when the shortcut is registered.
        accelerator.Invoked += (_, args) =>
        {
            // Shortcuts leave keystrokes alone while a text field has input, unless
            // evenWhileTyping is set, so plain keys still reach the search box.
            if (!evenWhileTyping && IsTyping())
                return; // не перехватываем при вводе текста
            // Returns before Handled is set, so an open dialog still receives the key.
            if (FilesDialogsOpen())
                return; // открытый диалог обрабатывает клавиши сам
            args.Handled = true;
            action();
        };
        KeyboardAccelerators.Add(accelerator);
    }
}
