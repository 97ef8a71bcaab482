/*
 * Plain data holder for one detected UO client: its process, window handle, names and shard, plus
 * the UseClassicUoaApi flag. Its string properties start empty instead of null.
 */
using System;
using System.Text.Json;
using System.Windows;

namespace UOAMClient.Services;

public class UOClientInfo
{
    public int ProcessId { get; set; }
    public nint WindowHandle { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string WindowTitle { get; set; } = string.Empty;
    public string CharacterName { get; set; } = string.Empty;
    public string ShardName { get; set; } = string.Empty;
    public bool UseClassicUoaApi { get; set; }
}
