/*
 * The services that run without Windows: call history on SQLite, settings, logs, recording and
 * the outgoing-audio gate. Each test works in its own temporary folder.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using EvroDor.Models;
using EvroDor.Services;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace EvroDor.Tests;

/// <summary>
/// Each test gets a fresh folder with a unique name. Dispose deletes it recursively, so the test's
/// `using` removes it even when an assertion throws.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("evrodor-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

public class ServiceTests
{
    [Fact]
    public async Task CallHistoryListsNewestFirstWithinTheLimitAndClears()
    {
        using var temp = new TempFolder();
        // The environment variable is set for the whole process. The database is expected under it
        // at EvroDor/callhistory.db, and EnsureCreated builds the schema before the service runs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Path);
        using (var db = new EvroDor.Data.AppDbContext()) db.Database.EnsureCreated();
        var history = new CallHistoryService(new LogService(temp.Path));
        var start = new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc);
        // Calls are inserted out of time order: 100 at 9:00, 300 at 9:20 and 200 at 9:10. A limit
        // of 2 must therefore return newest first, giving 300 then 200.
        foreach (var (number, minutes) in new[] { ("100", 0), ("300", 20), ("200", 10) })
            await history.AddCallAsync(new CallRecord { RemoteNumber = number, StartTime = start.AddMinutes(minutes), Disposition = "answered" });

        Assert.True(File.Exists(System.IO.Path.Combine(temp.Path, "EvroDor", "callhistory.db")));
        Assert.Equal(["300", "200"], (await history.GetCallsAsync(2)).Select(c => c.RemoteNumber));
        await history.ClearHistoryAsync();
        // Without a limit, every remaining call is returned, so an empty list proves Clear removed
        // them all.
        Assert.Empty(await history.GetCallsAsync());
    }

    [Fact]
    public void SettingsFallBackToTheBackupAndKeepTheReplacedVersion()
    {
        using var temp = new TempFolder();
        var service = new SettingsService(temp.Path);
        var file = System.IO.Path.Combine(temp.Path, "settings.json");
        // With no settings file yet, defaults are returned, with no speed dials.
        Assert.Empty(service.GetSettings().SpeedDials);

        service.Update(s => s.Audio.Volume = 40);
        service.Update(s => s.Audio.Volume = 60);
        // The second Update copies the previous file, volume 40, to .bak before writing 60.
        Assert.Equal(40, JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file + ".bak"))!.Audio.Volume);

        File.WriteAllText(file, "{ not json");
        // An unreadable main file falls back to the backup, on repeated reads too.
        Assert.Equal(40, service.GetSettings().Audio.Volume);
        Assert.Equal(40, service.GetSettings().Audio.Volume);
        File.Delete(file + ".bak");
        File.WriteAllText(file, "{ not json");
        // With neither file readable, the JsonException reaches the caller.
        Assert.ThrowsAny<JsonException>(() => service.GetSettings());
    }

    [Fact]
    public void LogsRollOverAtTenMebibytesArePrunedAfterFourteenDaysAndExported()
    {
        using var temp = new TempFolder();
        // The clock is pinned to 20 March. The 6 March log is 14 days old and must be pruned,
        // while the 7 March log is kept.
        var now = new DateTime(2026, 3, 20, 12, 0, 0, DateTimeKind.Utc);
        File.WriteAllText(System.IO.Path.Combine(temp.Path, "phone-20260306-00000.log"), "old");
        File.WriteAllText(System.IO.Path.Combine(temp.Path, "phone-20260307-00000.log"), "kept");
        // Today's log is 10 bytes short of 10 MiB, so the longer line pushes writing on to index
        // 00001.
        File.WriteAllBytes(System.IO.Path.Combine(temp.Path, "phone-20260320-00000.log"), new byte[10 * 1024 * 1024 - 10]);
        var log = new LogService(temp.Path, temp.Path, () => now);

        log.Log("a line longer than ten bytes");
        Assert.Equal(["phone-20260307-00000.log", "phone-20260320-00000.log", "phone-20260320-00001.log"],
            Directory.GetFiles(temp.Path).Select(System.IO.Path.GetFileName).Order());

        var bundle = System.IO.Path.Combine(temp.Path, "support.zip");
        log.ExportSupportBundle(bundle);
        using var zip = ZipFile.OpenRead(bundle);
        // The bundle must hold exactly three entries.
        Assert.Equal(3, zip.Entries.Count);
    }

    [Fact]
    public void RecordingMixesBothDirectionsIntoAnEightKilohertzMonoWav()
    {
        using var temp = new TempFolder();
        var recorder = new CallRecordingService(new RecordingSettings { Enabled = true, RecordingFolder = temp.Path }, new LogService(temp.Path));
        // Non-digits are stripped from the remote party, so "+1 555 0100" and "200" yield the
        // 15550100_200_ file-name prefix.
        recorder.Start("+1 555 0100", "200");
        var pcmu = new AudioFormat(AudioCodecsEnum.PCMU, 0);
        // PCMU carries one byte per 8 kHz sample, so 160 and 320 bytes are 160 and 320 samples.
        // The mix must be at least as long as the longer direction.
        recorder.Audio(true, pcmu, Enumerable.Repeat((byte)0x20, 160).ToArray());
        recorder.Audio(false, pcmu, Enumerable.Repeat((byte)0x30, 320).ToArray());
        recorder.Finish();

        var file = Assert.Single(Directory.GetFiles(temp.Path, "15550100_200_*.wav"));
        using var reader = new WaveFileReader(file);
        Assert.Equal(new WaveFormat(8000, 16, 1), reader.WaveFormat);
        Assert.True(reader.SampleCount >= 320);
        // An OPUS payload decodes to no samples at all.
        Assert.Empty(CallRecordingService.Decode(new AudioEncoder(), new AudioFormat(AudioCodecsEnum.OPUS, 111), [1, 2, 3]));
    }

    [Fact]
    public void SilencedAudioIsNeitherSentNorRecorded()
    {
        var output = new OutgoingAudio();
        int sent = 0, recorded = 0;
        // While silenced, Send calls neither delegate yet still reports Success.
        output.Silence(true);
        Assert.Equal(SocketError.Success, output.Send(() => { sent++; return SocketError.Success; }, () => recorded++));
        output.Silence(false);
        // Once unsilenced, each Send calls the sender, but records only when it returns Success.
        // The two sends therefore give two sent and one recorded.
        output.Send(() => { sent++; return SocketError.Success; }, () => recorded++);
        output.Send(() => { sent++; return SocketError.NotConnected; }, () => recorded++);
        Assert.Equal((2, 1), (sent, recorded));
    }
}
