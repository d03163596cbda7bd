// The boot scene's player: creates the boot scene's objects in code, as the scene would, wires them, and runs
// them in the Unity stand-in's frames. The screen is written to standard output, a line whenever it changes;
// typed lines press the dialog's buttons (1, 2) or open a portal link (web N). hjha888 --pack DIR packs DIR.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Filled by the input thread and emptied in AfterFrame, so presses reach the scene only on the
    /// thread that runs the frames.
    /// </summary>
    static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
    static bootScene boot;
    /// <summary>
    /// Indexed by panel (as in boot.btns), then by the typed number minus one: the button labels to
    /// show and the actions to call.
    /// </summary>
    static Text[][] buttonLabels;
    static Action[][] buttonClicks;
    /// <summary>
    /// The last line printed; it is null at first, so the first frame always prints.
    /// </summary>
    static string shown;

    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--pack")
        {
            Compress.CompressTo(args[1]);
            return 0;
        }
        UpdateGame ug = new UpdateGame();
        boot = new bootScene();
        boot.ug = ug;
        boot.speedTxt = new Text();
        boot.downSize = new Text();
        boot.stateContext = new Text();
        boot.txtContext = new Text();
        boot.btnTxt = new Text[] { new Text(), new Text(), new Text() };
        boot.verText = new Text[] { new Text(), new Text() };
        // a blank placeholder sprite with left and right borders
        Sprite bar = new Sprite(new Vector2(32, 32), new Rect(0, 0, 32, 32), new Vector4(8, 0, 8, 0));
        boot.Process = new childImage { type = Image.Type.Sliced, sprite = bar, rect = new Rect(0, 0, 600, 20) };
        boot.jumpObj = new GameObject();
        // Starts hidden; while it is hidden, the line has no dialog part and typed numbers do
        // nothing.
        boot.jumpObj.SetActive(false);
        boot.btns = new GameObject[] { new GameObject(), new GameObject() };
        buttonLabels = new Text[][] { new Text[] { boot.btnTxt[0], boot.btnTxt[1] }, new Text[] { boot.btnTxt[2] } };
        buttonClicks = new Action[][] { new Action[] { boot.ChongShi, boot.QuXiao }, new Action[] { boot.ChongShi } };

        // Load runs Awake and Start at once, so every field above is set first.
        Player.Load(ug, boot, boot.Process);
        Console.WriteLine(boot.verText[0].text);
        Console.WriteLine(boot.verText[1].text);
        // A background thread, so a ReadLine still waiting does not keep the process alive once
        // Run returns.
        new Thread(ReadInput) { IsBackground = true }.Start();
        Player.Run(AfterFrame);
        return 0;
    }

    static void ReadInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            typed.Enqueue(line.Trim());
        }
    }

    /// <summary>
    /// Queued input is applied before the line is built, so a press shows in the same call's line.
    /// The fill is a whole percent with halves rounded to even: fillAmount 0.456 shows 46%, and
    /// 0.125 shows 12%.
    /// </summary>
    static void AfterFrame()
    {
        string line;
        while (typed.TryDequeue(out line))
        {
            Press(line);
        }
        string screen = string.Join(" ", GUILayout.labels) + " | " + boot.stateContext.text + " | " + boot.speedTxt.text + " | "
            + boot.downSize.text + " | " + (int)Math.Round(boot.Process.fillAmount * 100) + "%";
        if (boot.jumpObj.activeSelf)
        {
            screen += " || " + boot.txtContext.text;
            for (int p = 0; p < boot.btns.Length; p++)
            {
                // Each shown panel numbers its buttons from 1; with both panels shown, both list a
                // [1 ...], and Press gives 1 to panel 0.
                for (int i = 0; boot.btns[p].activeSelf && i < buttonLabels[p].Length; i++)
                {
                    screen += " [" + (i + 1) + " " + buttonLabels[p][i].text + "]";
                }
            }
        }
        if (screen != shown)
        {
            Console.WriteLine(screen);
            shown = screen;
        }
    }

    static void Press(string line)
    {
        int number;
        // web N opens the link even while the dialog is hidden; "web x" fails both parses and is
        // dropped.
        if (line.StartsWith("web ") && int.TryParse(line.Substring(4), out number))
        {
            boot.JumpWeb(number);
            return;
        }
        if (!int.TryParse(line, out number) || !boot.jumpObj.activeSelf)
        {
            return;
        }
        // The first shown panel that has a button of that number takes it; a number beyond its
        // buttons goes on to the next panel.
        for (int p = 0; p < boot.btns.Length; p++)
        {
            if (boot.btns[p].activeSelf && number >= 1 && number <= buttonClicks[p].Length)
            {
                buttonClicks[p][number - 1]();
                return;
            }
        }
    }
}
