namespace vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator {
    /// <summary>
    /// Options of the supply layout: how many containers are split over how many banks of how many
    /// rows, the offset of the first container from the manifold and the length of the pipe to the
    /// pressure reducer, both in feet (the "I" names, as the 3D model draws them).
    /// </summary>
    class ProxyOptions {
        public long ContainerQty { get; set; } = xDesignManagerData.table.plant.FlaschenAnzahl;
        public int Banks { get; set; } = 1;
        public long RowCount { get; set; } = 1;
        public float InitialOffsetI { get; set; } = 1;
        public float PressureReducingPipeLengthI { get; set; } = 10;

        public void SetContainerQty(long containerQty) {
            ContainerQty = containerQty;
        }

        /// <summary>The options of a stored layout, whose rows are its banks.</summary>
        public void SetupSavedOptions(float pressureReducingPipeLength, float offset, int banks) {
            PressureReducingPipeLengthI = pressureReducingPipeLength;
            InitialOffsetI = offset;
            Banks = banks;
        }

        /// <summary>The options are numbers only: there is no text to translate.</summary>
        public void Localize() { }
    }
}
