using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZensaVio.Tests.Linker;

/// <summary>
/// Runs inside the file linker's process, started as
/// <c>mono --agent=LinkerAgent.exe:STEPS ZensaVio.Linker.exe "mode,file"</c>. On the program's own
/// message loop it answers each frmMessage with OK (printing its text), carries out the steps on the
/// open dialog one at a time, then prints the dialog's trees and presses its × button. Steps are
/// split by '|': <c>check:Group</c> ticks a group in the tree, <c>type:control=text</c> fills a box,
/// <c>click:button</c> presses a button. Any other window (an error box) is printed and closed.
/// </summary>
static class Agent
{
    static Timer _timer;
    static string[] _steps;
    static int _next;
    static bool _busy;
    static Form _answered;

    static void Main(string[] args)
    {
        _steps = args.Length == 0 || args[0] == "" ? new string[0] : args[0].Split('|');
        _timer = new Timer { Interval = 100 };
        _timer.Tick += (s, e) => Tick();
        _timer.Start();
    }

    static void Tick()
    {
        var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
        if (form == null || form == _answered)
            return;
        if (form.GetType().Name == "frmMessage")
        {
            _answered = form;
            Console.WriteLine("message: " + Find(form, "lblMessage").Text.Trim());
            ((Button)Find(form, "btnOK")).PerformClick();
        }
        else if (!form.GetType().Name.StartsWith("frm"))
        {
            var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
            Console.WriteLine("window: " + form.Text + ": " + text);
            _answered = form;
            form.Close();
        }
        else if (!_busy)
        {
            // A click may open a modal frmMessage: it runs posted, so this tick returns and the timer
            // keeps ticking in the nested loop.
            _busy = true;
            var step = _next < _steps.Length ? _steps[_next++] : "close";
            form.BeginInvoke(new Action(() => { Do(form, step); _busy = false; }));
        }
    }

    static void Do(Form form, string step)
    {
        var verb = step.Split(':')[0];
        var arg = step.Substring(verb.Length).TrimStart(':');
        if (verb == "check")
            Trees(form).SelectMany(t => t.Nodes.Cast<TreeNode>()).First(n => n.Text == arg).Checked = true;
        else if (verb == "type")
            Find(form, arg.Split('=')[0]).Text = arg.Substring(arg.IndexOf('=') + 1);
        else if (verb == "click")
            ((Button)Find(form, arg)).PerformClick();
        else
        {
            foreach (var tree in Trees(form).OrderBy(t => t.Name))
                foreach (TreeNode root in tree.Nodes)
                {
                    Console.WriteLine(tree.Name + ": " + root.Text);
                    foreach (TreeNode leaf in root.Nodes)
                        Console.WriteLine(tree.Name + ": " + root.Text + " > " + leaf.Text);
                }
            ((Button)Find(form, "btnClose")).PerformClick();
        }
    }

    static Control Find(Form form, string name) => form.Controls.Find(name, true)[0];

    static System.Collections.Generic.IEnumerable<TreeView> Trees(Form form) =>
        form.Controls.OfType<TreeView>();
}
