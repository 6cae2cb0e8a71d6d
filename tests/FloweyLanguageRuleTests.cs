using System.Linq;
using BelbeZa.Flowey;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

// FloweyLanguage: its English layout on 002's dialogue, patched in this process as the host's start does.
public class FloweyLanguageRuleTests
{
    [Fact]
    public void English_slip_line_draws_the_whole_corrected_row()
    {
        string[] korean = (string[])FloweyItem.DialogueLines.Clone();
        Paths.SetPaths(HostRun.NewGameFolder(), null);
        new GameObject("FLOWEY Language").AddComponent<FloweyLanguagePlugin>();
        try
        {
            // An opaque atlas draws every glyph whole. "The man-eater." and its correction "I mean, FLOWEY." have 13 glyphs each.
            var dialogue = new GameObject("FLOWEY text").AddComponent<FloweyPixelDialogue>();
            dialogue.Initialize(Texture2D.whiteTexture);
            Assert.Equal("Pick me up. The man-eater.", FloweyItem.DialogueLines[15]);
            int Drawn(bool corrected)
            {
                dialogue.SetDialogue(15, FloweyItem.DialogueLines[15].Length, corrected);
                return dialogue.GetComponent<MeshFilter>().sharedMesh.vertexCount;
            }
            Assert.Equal(Drawn(false), Drawn(true));
        }
        finally
        {
            new Harmony("calsalia.flowey.language").UnpatchSelf();
            korean.CopyTo(FloweyItem.DialogueLines, 0);
        }
    }
}
