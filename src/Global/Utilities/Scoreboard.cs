/*
 * Displays one scoreboard entry: SetStatus writes the given player name and score strings into two
 * assigned text fields.
 */
using TMPro;
using UnityEngine;

namespace OverThrust.Global.Utilities
{
    public class Scoreboard : MonoBehaviour
    {
        public TMP_Text playerName;
        public TMP_Text score;

        public void SetStatus(string _playerName, string playerScore)
        {
            playerName.text = _playerName;
            score.text = playerScore;
        }
    }
}
