using System;
using System.Linq;
using System.Text;
using Example;
using OverThrust.Local.Managers;
using OverThrust.Local.Player;
using OverThrust.Local.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class LocalPlayTests : GameTest
    {
        private static GameObject[] StartMatch(params string[] names)
        {
            Run("scene LocalPlay");
            Wait(0.1f);
            for (int i = 1; i < names.Length; i++) Run("click AddPlayer");
            for (int i = 0; i < names.Length; i++) Run($"type PlayerName{i + 1} {names[i]}");
            Run("click StartGame");
            Wait(6.5f);
            return names.Select((n, i) => Find(n + i)).ToArray();
        }

        [Fact]
        public void Probe()
        {
            var sb = new StringBuilder();
            var ships = StartMatch("Ann", "Bob");
            foreach (var s in ships) sb.AppendLine(Game.Show(s.name) + " rb " + s.GetComponent<Rigidbody2D>().linearVelocity + " hp " + s.GetComponent<PlayerHealthLogic>().health);
            Wait(3f);
            foreach (var s in ships) sb.AppendLine(Game.Show(s.name) + " rb " + s.GetComponent<Rigidbody2D>().linearVelocity + " hp " + s.GetComponent<PlayerHealthLogic>().health);
            foreach (var e in EngineHost.Exceptions) sb.AppendLine(e.ToString());
            throw new Exception(sb.ToString());
        }
    }
}
