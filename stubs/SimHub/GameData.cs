// Stand-in for the host's game data: the values that the host reads from a game, set by whoever
// plays the host's part.
namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }

        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public double SpeedKmh { get; set; }
        public double SpeedMph => SpeedKmh / 1.609344;
        public string Gear { get; set; }
        public double Rpms { get; set; }
        public double MaxRpm { get; set; }
        public double CarSettings_RPMRedLineReached { get; set; }
        public double Fuel { get; set; }
        public string FuelUnit { get; set; }
        public double FuelPercent { get; set; }
        public int Position { get; set; }
        public int CurrentLap { get; set; }
        public double OilTemperature { get; set; }
        public double WaterTemperature { get; set; }
        public string TemperatureUnit { get; set; }
        public double OilPressure { get; set; }
    }
}
