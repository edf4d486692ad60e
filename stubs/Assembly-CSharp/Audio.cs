// Stand-in for the game's audio: the sound list and a manager that reports what it plays.
using UnityEngine;

public class GlobalAudioManager : MonoBehaviour
{
    public enum Sounds { None = 0, Hostile_2 = 10102, CHEST_Ruins_Desert_01_Open = 10450, UI_MERCHANT_CompleteTransaction = 10600 }

    public void Awake() => Global.AudioManager = this;
    /// <summary>
    /// These only log the sound: no audio plays, and delay, volume and pitch are ignored.
    /// </summary>
    public void PlayEventMusic(Sounds _sound) => Debug.Log("(music) " + _sound);
    public void PlaySound(Sounds _sound, float _delay = 0f, float _volume = 1f, float _pitch = 1f, float _minPitch = 1f, float _maxPitch = 1f) => Debug.Log("(sound) " + _sound);
    public void PlaySoundAtPosition(Sounds _sound, Vector3 _position, float _delay = 0f, float _volume = 1f, float _pitch = 1f, float _minPitch = 1f, float _maxPitch = 1f) => Debug.Log("(sound) " + _sound + " at " + _position);
}

public static partial class Global
{
    public static GlobalAudioManager AudioManager;
}
