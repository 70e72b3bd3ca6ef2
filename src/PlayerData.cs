using Fusion;
using UnityEngine;

/// <summary>
/// Holds player state, including name and score.
/// </summary>
public class PlayerData : NetworkBehaviour
{
    [Networked]
    [SerializeField]
    [Editable]
    public string PlayerName { get; set; } = "";

    [Networked]
    [Editable]
    private int Score { get; set; } = 0;

    public void Initialize(string playerName)
    {
        PlayerName = playerName;
        // Restarts the score so a reused player object begins from zero.
        Score = 0;
    }

    // Update function to update score
    public void UpdateScore(int scoreChange)
    {
        // Adds without a range check, so a negative change can lower the score below zero.
        Score += scoreChange;
    }

    // Get current score of player
    public int GetScore()
    {
        return Score;
    }
}
