// Stand-in for the Wwise sound engine: loads SoundBank bytes, posts the events they define, and records it all for the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

public enum AKRESULT
{
    AK_Success = 1,
    AK_Fail = 2,
    AK_InvalidFile = 7,
    AK_BankAlreadyLoaded = 62
}

public class AkGameObj : MonoBehaviour { }

/// Banks are read as Wwise lays them out: chunks of [4-byte tag][uint32 size][data], little-endian.
/// "BKHD" data starts with uint32 version, uint32 bank id; "HIRC" data is uint32 count, then objects of
/// [byte type][uint32 size][size bytes starting with uint32 id]; type 4 is an event.
public class AkSoundEngine
{
    private static readonly Dictionary<uint, HashSet<uint>> banks = new Dictionary<uint, HashSet<uint>>();
    private static uint lastPlayingId;

    /// Playing id -> event id of every voice posted and not stopped.
    public static Dictionary<uint, uint> Playing { get; } = new Dictionary<uint, uint>();
    /// One line per bank load/unload, post and stop, in order; the host reads and clears it.
    public static List<string> Record { get; } = new List<string>();

    public static bool IsInitialized() => true;

    public static AKRESULT LoadBankMemoryCopy(IntPtr in_pInMemoryBankPtr, uint in_uInMemoryBankSize, out uint out_bankID)
    {
        out_bankID = 0;
        var bytes = new byte[in_uInMemoryBankSize];
        Marshal.Copy(in_pInMemoryBankPtr, bytes, 0, bytes.Length);
        uint? bankId = null;
        var events = new HashSet<uint>();
        try
        {
            var reader = new BinaryReader(new MemoryStream(bytes));
            while (reader.BaseStream.Position < bytes.Length)
            {
                var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadUInt32();
                var end = reader.BaseStream.Position + size;
                if (end > bytes.Length) throw new EndOfStreamException();
                if (tag == "BKHD") { reader.ReadUInt32(); bankId = reader.ReadUInt32(); }
                if (tag == "HIRC")
                    for (uint i = 0, count = reader.ReadUInt32(); i < count; i++)
                    {
                        var type = reader.ReadByte();
                        var objectEnd = reader.ReadUInt32() + reader.BaseStream.Position;
                        if (type == 4) events.Add(reader.ReadUInt32());
                        reader.BaseStream.Position = objectEnd;
                    }
                reader.BaseStream.Position = end;
            }
        }
        catch (EndOfStreamException) { bankId = null; }
        if (bankId == null)
        {
            Record.Add($"bank load failed ({bytes.Length} bytes): {AKRESULT.AK_InvalidFile}");
            return AKRESULT.AK_InvalidFile;
        }
        out_bankID = bankId.Value;
        if (banks.ContainsKey(out_bankID)) return AKRESULT.AK_BankAlreadyLoaded;
        banks[out_bankID] = events;
        Record.Add($"bank {out_bankID} loaded, {events.Count} events");
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnloadBank(uint in_bankID, IntPtr in_pInMemoryBankPtr)
    {
        if (!banks.Remove(in_bankID)) return AKRESULT.AK_Fail;
        Record.Add($"bank {in_bankID} unloaded");
        return AKRESULT.AK_Success;
    }

    /// Returns a playing id, or 0 when the object is gone or no loaded bank defines the event.
    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID)
    {
        var known = false;
        foreach (var events in banks.Values) known |= events.Contains(in_eventID);
        if (!in_gameObjectID || !known)
        {
            Record.Add($"post {in_eventID} on {(in_gameObjectID ? in_gameObjectID.name : "null")} failed");
            return 0;
        }
        var playingId = ++lastPlayingId;
        Playing[playingId] = in_eventID;
        Record.Add($"post {in_eventID} on {in_gameObjectID.name} -> playing {playingId}");
        return playingId;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        if (Playing.Remove(in_playingID)) Record.Add($"stop playing {in_playingID} fade {in_uTransitionDuration} ms");
    }

    /// Per-object game parameter; recorded, as the host has no mixer.
    public static AKRESULT SetRTPCValue(string in_pszRtpcName, float in_value, GameObject in_gameObjectID)
    {
        if (!in_gameObjectID) return AKRESULT.AK_Fail;
        Record.Add($"rtpc {in_pszRtpcName}={in_value:0.##} on {in_gameObjectID.name}");
        return AKRESULT.AK_Success;
    }
}
