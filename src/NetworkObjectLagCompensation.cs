/*
 * Looks up the Rigidbody2D on its own GameObject when it starts and keeps it in m_Body.
 */
using UnityEngine;
using Fusion;

public class NetworkObjectLagCompensation : MonoBehaviour
{
    Rigidbody2D m_Body;
    Rigidbody2D rigidBody2D;

    Vector2 networkPosition;

    float networkRotation;

    void Start()
    {
        m_Body = GetComponent<Rigidbody2D>();
    }
}
