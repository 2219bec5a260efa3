/*
 * Writes a sorted, de-duplicated list of loaded AudioClips, one tab-separated line each with name,
 * length and channel count, to a text file in the BepInEx config folder. Failures are logged
 * instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ParanoiaMod
{
    internal static class ClipDumper
    {
        public static void Dump()
        {
            try
            {
                var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                var lines = new List<string>();
                foreach (var c in clips)
                {
                    if (c == null || string.IsNullOrEmpty(c.name)) continue;
                    // If reading length or channels throws, the bare name is kept instead.
                    try { lines.Add($"{c.name}\t{c.length:F2}s\t{c.channels}ch"); }
                    catch { lines.Add(c.name); }
                }
                // Identical lines collapse, and the sort ignores case.
                lines = lines.Distinct().OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToList();
                var path = Path.Combine(BepInEx.Paths.ConfigPath, "ParanoiaMod_AudioClips.txt");
                // An existing file is overwritten.
                File.WriteAllLines(path, lines);
                Plugin.Log.LogInfo($"Dumped {lines.Count} audio clips to {path}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Clip dump failed: {e}");
            }
        }
    }
}
