/*
 * With the radio enabled, checks that the Home test key starts a synthesized line on a source
 * named ParanoiaRadioSound and shows a [RADIO] caption. Twenty seconds later the transmission is
 * logged as finished, and neither that source nor any caption remains.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class RadioTests
{
    [Fact]
    public void TheRadioSpeaksASynthesizedLineWithItsCaptionAndThenFallsSilent()
    {
        TestHost.Start("[Meta]\nConfigRevision = 16\n[Director]\nUseGlobalTimer = false\n[Radio]\nEnabled = true\n");
        KeyTests.TestKeysOn();
        KeyTests.Press(Key.Home);
        Engine.Run(1.5f);

        AudioSource radio = Object.FindObjectsOfType<AudioSource>().Single(s => s.gameObject.name == "ParanoiaRadioSound");
        Assert.True(TestHost.Sounding(radio.clip));
        // Only the opening of the caption is checked: the colour tag, the unknown speaker and the
        // first three letters of the line.
        Assert.Contains(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.text.StartsWith("<color=#6fcf8a>[RADIO] ???:</color> Hel"));

        Engine.Run(20f);
        Assert.Contains("FakeRadio: transmission finished.", TestHost.Log);
        Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), s => s.gameObject.name == "ParanoiaRadioSound");
        Assert.DoesNotContain(Object.FindObjectsOfType<TextMeshProUGUI>(), t => t.text.Contains("[RADIO]"));
    }
}
