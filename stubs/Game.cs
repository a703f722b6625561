// Stand-in for the game's own classes, which only the game install ships. It holds just the fields the
// plugin reads, as it reads them, and the day clock and HUD clock that the plugin patches. The patched
// methods are never inlined, so Harmony's patches on them take effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

public enum LevelWeatherType { None, Eclipsed }

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public float globalTimeSpeedMultiplier = 1f;
    public float normalizedTimeOfDay;
    // The day runs from 6:00 for numberOfHours, over lengthOfDaySeconds of game time at speed 1.
    public float numberOfHours = 18f;
    public float lengthOfDaySeconds = 900f;
    public bool currentDayTimeStarted;
    public int votesForShipToLeaveEarly;
    public float shipLeaveAutomaticallyTime = 1f;

    private void Awake() => Instance = this;

    private void Update() => MoveTimeOfDay();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTimeOfDay()
    {
        MoveGlobalTime();
        if (HUDManager.Instance != null) HUDManager.Instance.SetClock(normalizedTimeOfDay, numberOfHours, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveGlobalTime()
    {
        if (!currentDayTimeStarted) return;
        normalizedTimeOfDay = Mathf.Clamp01(normalizedTimeOfDay + Time.deltaTime * globalTimeSpeedMultiplier / lengthOfDaySeconds);
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI clockNumber = new TextMeshProUGUI();

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetClock(float timeNormalized, float numberOfHours, bool createNewLine)
    {
        clockNumber.text = TwelveHour(timeNormalized, numberOfHours, createNewLine);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetClockTimeFormatted(float timeNormalized, float numberOfHours, bool createNewLine) =>
        TwelveHour(timeNormalized, numberOfHours, createNewLine);

    // The game's own text, such as "2:30 PM"; the day starts at 6:00.
    private static string TwelveHour(float timeNormalized, float numberOfHours, bool createNewLine)
    {
        int minutes = (int)(timeNormalized * 60f * numberOfHours) + 360;
        int hour = minutes / 60 % 24;
        return $"{(hour + 11) % 12 + 1}:{minutes % 60:00}{(createNewLine ? "\n" : " ")}{(hour < 12 ? "AM" : "PM")}";
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels;
    public PlayerControllerB[] allPlayerScripts;
    public Collider shipBounds;

    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public float currentMaxInsidePower, currentMaxOutsidePower;

    private void Awake() => Instance = this;
}

public class SelectableLevel
{
    public string PlanetName;
    public bool planetHasTime = true;
    public bool spawnEnemiesAndScrap = true;
    public LevelWeatherType currentWeather;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount, maxOutsideEnemyPowerCount;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class EnemyType
{
    public float PowerLevel;
    public bool spawningDisabled;
    public bool isDaytimeEnemy;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
}

public class LungProp : MonoBehaviour
{
    public bool isLungDocked;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInHangarShipRoom;
        public bool isInElevator;
    }
}

namespace TMPro
{
    /// <summary>
    /// A plain object here that new can make, whereas in TextMeshPro it is a component that must be
    /// added to a GameObject.
    /// </summary>
    public class TextMeshProUGUI
    {
        public string text;
    }
}
