namespace TellaDor.SimulatorModes
{
    public enum Mode
    {
        TrainingManager,
        Simulation
    }

    public interface ISimulatorModes
    {
        bool IsTrainingManagerMode();
        bool IsSimulationMode();
    }

    /// <summary>
    /// The mode the program runs in: the training manager's editor or the simulator.
    /// </summary>
    public class SimulatorMode : ISimulatorModes
    {
        public Mode mode;

        public bool IsTrainingManagerMode() => mode == Mode.TrainingManager;

        public bool IsSimulationMode() => mode == Mode.Simulation;
    }
}
