/*
 * The view models whose logic runs without WPF: speed dial, the dial pad and the settings merge.
 */
using System.IO;
using EvroDor.Models;
using EvroDor.Services;
using EvroDor.ViewModels;
using Xunit;

namespace EvroDor.Tests;

public class ViewModelTests
{
    [Fact]
    public void SpeedDialAddsRemovesAndDialsThroughTheSettings()
    {
        using var temp = new TempFolder();
        var settings = new SettingsService(temp.Path);
        var speedDial = new SpeedDialViewModel(settings);
        speedDial.NewName = "Desk";
        // A name without a number disables Add, and executing it anyway adds nothing.
        Assert.False(speedDial.AddCommand.CanExecute(null));
        speedDial.AddCommand.Execute(null);
        Assert.Empty(settings.GetSettings().SpeedDials);

        // The number is trimmed, and a second view model over the same settings sees the entry, so
        // Add saves it.
        speedDial.NewNumber = " 100 ";
        speedDial.AddCommand.Execute(null);
        var entry = Assert.Single(new SpeedDialViewModel(settings).Entries);
        Assert.Equal(("Desk", "100"), (entry.Name, entry.Number));

        string? dialled = null;
        speedDial.DialRequested += (_, number) => dialled = number;
        // Dialling an entry raises DialRequested with its number. Remove deletes the entry from
        // both the list and the settings.
        speedDial.DialCommand.Execute(speedDial.Entries[0]);
        Assert.Equal("100", dialled);

        speedDial.RemoveCommand.Execute(speedDial.Entries[0]);
        Assert.Empty(speedDial.Entries);
        Assert.Empty(settings.GetSettings().SpeedDials);
    }

    [Fact]
    public void DialPadEditsTheNumberAndCannotCallUnregistered()
    {
        using var temp = new TempFolder();
        var log = new LogService(temp.Path);
        // The manager gets a no-op callback and has no registered account.
        var pad = new DialPadViewModel(new SipAccountManager(new SettingsService(temp.Path), _ => { }, log));
        // Backspace on an empty number does nothing. Digits, including '#', append, and Backspace
        // drops the last character.
        pad.BackspaceCommand.Execute(null);
        foreach (var key in new[] { "1", "2", "#" }) pad.DigitCommand.Execute(key);
        pad.BackspaceCommand.Execute(null);
        Assert.Equal("12", pad.PhoneNumber);
        // Call stays disabled because no account is registered.
        Assert.False(pad.CallCommand.CanExecute(null));
        pad.ClearCommand.Execute(null);
        Assert.Equal("", pad.PhoneNumber);
    }

    [Fact]
    public void ActiveCallShowsTheCallAndHoldsAndMutesIt()
    {
        using var temp = new TempFolder();
        var manager = new SipAccountManager(new SettingsService(temp.Path), _ => { }, new LogService(temp.Path));
        // The screen follows manager.Calls, so it shows the fake leg's number, its "Office" label
        // and the Connected state.
        var screen = new ActiveCallViewModel(manager);
        var leg = new CallTests.Leg("100", false);
        manager.Calls.Add(leg);
        manager.Calls.Connected(leg);
        Assert.Equal(("100", "Office", "Connected"), (screen.Party, screen.AccountLabel, screen.CallState));

        screen.HoldCommand.Execute(null);
        screen.MuteCommand.Execute(null);
        Assert.True(screen.IsHeld && screen.IsMuted);
        screen.ShowError("The transfer failed.");
        // Ending the call with the default signal argument clears both the party and the error
        // shown earlier.
        manager.Calls.End(leg, "answered");
        Assert.Equal(("", ""), (screen.Party, screen.ErrorMessage));
    }

    /// <summary>
    /// Uses the id as the label too, so merge results can be checked by id and server alone.
    /// </summary>
    private static SipSettings Account(string id, string server) => new() { AccountId = id, AccountLabel = id, Server = server };

    [Fact]
    public void MergeEditsAppliesEditsAddsAndRemovesAndRefusesConflicts()
    {
        var original = new AppSettings { SipAccounts = [Account("a", "one"), Account("b", "two")], ActiveAccountId = "b" };
        var current = new AppSettings { SipAccounts = [Account("a", "one"), Account("b", "two")], ActiveAccountId = "b" };
        current.Audio.Volume = 30;
        var draft = new AppSettings { SipAccounts = [Account("a", "edited"), Account("c", "three")] };
        draft.General.CloseToTray = !original.General.CloseToTray;

        // Only what the draft changed against the original is applied to current. Account a is
        // edited, b is removed and c is added, the close-to-tray flag is taken from the draft, and
        // current's own volume of 30 is kept. The active account b no longer exists, so it moves
        // to a.
        SettingsViewModel.MergeEdits(current, original, draft);
        Assert.Equal(["a:edited", "c:three"], current.SipAccounts.Select(a => a.AccountId + ":" + a.Server));
        Assert.Equal(30, current.Audio.Volume);
        Assert.Equal(draft.General.CloseToTray, current.General.CloseToTray);
        Assert.Equal("a", current.ActiveAccountId);

        // Here current changed account a to "other" since the original, while the draft edits the
        // same account. The merge throws IOException instead of overwriting either change.
        var elsewhere = new AppSettings { SipAccounts = [Account("a", "other")] };
        Assert.Throws<IOException>(() => SettingsViewModel.MergeEdits(elsewhere,
            new AppSettings { SipAccounts = [Account("a", "one")] }, new AppSettings { SipAccounts = [Account("a", "edited")] }));
    }
}
