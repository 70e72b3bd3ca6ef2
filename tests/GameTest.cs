using System;
using System.IO;
using Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts from a fresh world with the example's scenes (MainMenu loaded) and a
    /// preferences file of its own.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string PrefsFile = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");

        protected GameTest()
        {
            Game.Setup(PrefsFile);
        }

        /// <summary>Fails the test if a game script threw during it.</summary>
        public void Dispose()
        {
            File.Delete(PrefsFile);
            Assert.True(EngineHost.Exceptions.Count == 0, string.Join("\n", EngineHost.Exceptions));
        }

        protected static void Wait(float seconds) => EngineHost.RunSeconds(seconds);

        protected static string Run(string command) => Game.Run(command);

        protected static GameObject Find(string name) => Game.Find(name);

        protected static T Find<T>(string name) => Game.Find(name).GetComponent<T>();

        /// <summary>Presses and releases a key, a frame each.</summary>
        protected static void Press(Key key)
        {
            Down(key);
            Up(key);
        }

        protected static void Down(Key key)
        {
            EngineHost.PressKey(key);
            EngineHost.Frame();
        }

        protected static void Up(Key key)
        {
            EngineHost.ReleaseKey(key);
            EngineHost.Frame();
        }

        protected static string Text(string name) => Find<TMP_Text>(name).text;

        /// <summary>A field or property of the game's, private ones included.</summary>
        protected static T Member<T>(object o, string name) => (T)Game.Get(o, name);
    }
}
