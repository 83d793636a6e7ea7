/*
 * Models one bank of containers as a 3D group: it splits the container count into rows of manifold
 * sets, places a ManifoldBank model for each set, draws the pipes that join the rows plus the
 * outgoing connection pipe, and derives racking, webbing, fitting counts and floor area from those
 * same sets. Every change to quantity, racking type or row count reruns build(). build() clears
 * ManifoldSets and Banks, validates, fills ManifoldSets, then builds the model, so the part-count
 * methods see only the result of the last build. Validation problems are reported through Status
 * and StatusChanged rather than exceptions, and connected pipes are told to update after each
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using HelixToolkit.Wpf.SharpDX;
using System.Numerics;
using HelixToolkit.SharpDX;
using HelixToolkit.Geometry;
using System.Windows.Media.Media3D;

namespace vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator {
    class ManifoldGroup : GroupModel3D, INotifyPropertyChanged {
        /// <summary>
        /// QuantityChanged is raised only by the ContainerQty setter. StatusChanged is raised by
        /// the Status setter and by the ConnectionLength setter.
        /// </summary>
        public event EventHandler? QuantityChanged;
        public event EventHandler? StatusChanged;
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Must be one of the display strings in the racking maps, because RackingTypeE looks it up
        /// on every read.
        /// </summary>
        private string racking_type = ManifoldConstants.RackingTypeEnumToString[ManifoldConstants.RackingType.WALL];
        private string status = "";
        private float offset = 1;
        private long containerQty;
        private long bankId;
        private long rows;
        /// <summary>
        /// Set by buildSetsWithQty to the largest row count it chose, and each call overwrites it.
        /// Single-row builds do not touch it, so it keeps whatever an earlier build left.
        /// </summary>
        public long MaxRowQty=0;
        public bool SingleBank;

        /// <summary>
        /// Container count per row. For back-to-back racking, the first Rows entries belong to one
        /// side and the next Rows entries to the other.
        /// </summary>
        public List<long> ManifoldSets = new List<long>();

        /// <summary>
        /// Holds the ManifoldBank models and the pipe meshes. It is also the ItemsSource, so
        /// clearing it removes the drawn model.
        /// </summary>
        public ObservableElement3DCollection Banks = new ObservableElement3DCollection();

        /// <summary>
        /// ConnectedToPipe is the outgoing pipe whose Spacing backs ConnectionLength.
        /// ConnectedFromPipe is the upstream pipe whose Spacing the Rows setter may raise. Either
        /// may be null.
        /// </summary>
        public ConnectingPipe ConnectedToPipe;
        public ConnectingPipe ConnectedFromPipe;

        /// <summary>
        /// End point of the red connection pipe, written while connections are added. A build that
        /// fails validation leaves the previous value in place.
        /// </summary>
        public Vector3 ConnectionOrigin;

        /// <summary>
        /// offset is stored before build() runs, because the connection pipe length is taken from
        /// it.
        /// </summary>
        public ManifoldGroup(long containerQty, string rackingType, long bankId, long rows, bool singleBank, float offset) {
            this.containerQty = containerQty;
            this.racking_type = rackingType;
            this.bankId = bankId;
            this.rows = rows;
            this.SingleBank = singleBank;
            this.offset = offset;
            build();
        }
        public ManifoldGroup(long containerQty, long rows, int bankId, float offset) {
            this.containerQty = containerQty;
            this.rows = rows;
            this.bankId = bankId;
            // Only bank 1 keeps the field's wall-mount default; every later bank starts as floor
            // mount.
            if (bankId > 1) {
                //Contextual Defaults
                racking_type = ManifoldConstants.RackingTypeEnumToString[ManifoldConstants.RackingType.SINGLE];
            }
            this.offset = offset;
            build();
        }
        #region "bindings"
        public long ContainerQty {
            get { return containerQty; }
            // Values of zero or less are ignored and Status is left as it was. A valid value
            // rebuilds, refreshes both pipes and then raises QuantityChanged.
            set {
                if (value > 0) {
                    containerQty = value;
                    build();
                    updateConnectedPipes();
                    QuantityChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public string RackingType {
            get { return racking_type; }
            set {
                // The value is not checked here. An unknown string makes RackingTypeE throw
                // KeyNotFoundException once build() reads it.
                racking_type = value;
                build();
                updateConnectedPipes();
            }
        }
        public ManifoldConstants.RackingType RackingTypeE {
            get { return ManifoldConstants.RackingTypeMapStringToEnum[racking_type]; }
        }
        public long BankID {
            get { return bankId; }
        }
        public long Rows {
            get { return rows; }
            set {
                // Values outside 1 to 3 are ignored without any status message.
                if (value > 0 && value <= 3) {

                    rows = value;
                    build();
                    if (ConnectedFromPipe != null) {
                        //automatically update upstream connection when required
                        long effectiveRows = rows;
                        if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE) {
                            effectiveRows *= 2;
                        }
                        effectiveRows += 1;
                        if (ConnectedFromPipe.Spacing < effectiveRows) {
                            ConnectedFromPipe.Spacing = effectiveRows;
                        }
                    }
                    updateConnectedPipes();
                }
            }
        }
        public string Status {
            get { return status; }
            set {
                status = value;
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public float ConnectionLength {
            get {
                if (ConnectedToPipe == null) {
                    return 0;
                }
                // When the converter flag is set, the stored Spacing is returned unchanged.
                // Otherwise it passes through FtoM for display, and the setter reverses this with
                // MtoF.
                if (ConvertMetricImperialCAA.convertMetricImperialCAA.convert) { //intended units
                    return ConnectedToPipe.Spacing;
                } else { //user display units
                    return (float)(ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(ConnectedToPipe.Spacing, true));
                }
            }
            set {
                if (ConnectedToPipe == null) {
                    return;
                }
                if (ConvertMetricImperialCAA.convertMetricImperialCAA.convert) { //intended units
                    ConnectedToPipe.Spacing = value;
                } else { //user display units
                    ConnectedToPipe.Spacing = (float)ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF(value, true,true);
                }
                // StatusChanged fires even though Status itself does not change, so listeners
                // re-read the length.
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string FloorArea {
            get {
                long maxContainers = 0;
                // Takes the longest bank in containers from each ManifoldBank's double and triple
                // manifold counts. With no banks, for example after failed validation, the result
                // is an empty string.
                foreach(Element3D e in Banks) {
                    if(e is ManifoldBank bank) {
                        long bankContainers = bank.DoubleManifolds * 2 + bank.TripleManifolds * 3;
                        if(bankContainers > maxContainers) {
                            maxContainers = bankContainers;
                        }
                    }
                }
                if(maxContainers == 0) {
                    return "";
                }
                double containerWidth = 0.9375;
                double plinthInterval = 0.135;
                // The per-container width grows when the plant's Flaschenvolumen exceeds 81.
                if (xDesignManagerData.table.plant.Flaschenvolumen > 81) {
                    containerWidth = 1.2083333333333333;
                }

                // Example: 6 containers of width 0.9375 give 5.625, plus 7 gaps of 0.135 (0.945),
                // for 6.57 after rounding.
                double length = (containerWidth * maxContainers) + (plinthInterval * (maxContainers + 1));

                // Depth adds 0.406 to the rows. For back-to-back racking, the whole one-side
                // figure is doubled. Example: 2 single-sided rows give 1.875 + 0.406 = 2.281,
                // shown as 2.28.
                double width = (containerWidth * Rows);
                if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE) {
                    width = (width + 0.406) * 2;
                } else {
                    width += 0.406; //single
                }

                // Rounding to two places happens after any FtoM conversion, so the shown figures
                // are rounded in display units.
                if(! ConvertMetricImperialCAA.convertMetricImperialCAA.convert) {
                    length = Math.Round(ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(length,true),2);
                    width = Math.Round(ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(width, true), 2);
                }else {
                    length = Math.Round(length, 2);
                    width = Math.Round(width, 2);
                }
                return length.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + " length x " + width.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + " width";
            }
        }
        #endregion
        public bool Valid {
            get {
                return Status == "";
            }
        }

        private void build() {
            ManifoldSets.Clear();
            Banks.Clear();
            // On failure both collections stay empty. GetRacking (Max over an empty list) and
            // back-to-back webbing (list indexing) then throw until a build succeeds.
            if (!validateRows()) {
                return;
            }
            buildSets();
            buildModel();
        }

        public Vector3 GetOffsetConnectorOrigin(float offset) {
            return new Vector3(ConnectionOrigin.X, ConnectionOrigin.Y + offset, ConnectionOrigin.Z);
        }

        private void updateConnectedPipes() {
            if (ConnectedFromPipe != null) {
                ConnectedFromPipe.Update();
            }
            if (ConnectedToPipe != null) {
                ConnectedToPipe.Update();
            }
        }

        private void addManifoldConnections() {
            // Back-to-back racks get one run of row pipes and one connection pipe per side:
            // indices 0 to Rows-1 for the first side, then Rows to 2·Rows-1 for the second.
            if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE) {
                addStandardManifoldConnections(Rows, 0);
                addStandardManifoldConnections(Rows * 2, Rows);
            } else {
                addStandardManifoldConnections(Rows);
            }
        }

        private void addStandardManifoldConnections(long qty, long startqty = 0) {
            float offsetdistance = ManifoldConstants.ManifoldRowSpacing;
            Vector3 manstart = new Vector3();
            Vector3 manend = new Vector3();
            //Connect manifolds
            if (rows == 1) {
                // With one row, no joining pipes are drawn. The connection starts at that row, and
                // for the second side startqty times 0.9874548, roughly the row pitch, moves it
                // across.
                manstart = new Vector3(-0.57434386f, 0.32078806f + startqty * 0.9874548f, 6.4829397f); //origin of end container
            } else {
                // The row pitch is ManifoldRowSpacing plus the container offset, matching the
                // per-set translation in buildModel.
                offsetdistance += 0.32078806f;
                // Draws one black pipe per gap between consecutive rows. manstart is left at the
                // start of the last gap; with three rows, i runs 0 and 1, so the connection leaves
                // from row 1, the middle row.
                for (long i = startqty; i < qty - 1; i++) {
                    MeshGeometryModel3D manifoldpipe = new MeshGeometryModel3D();
                    MeshBuilder meshBuilder = new MeshBuilder();
                    manstart = new Vector3(-0.57434386f, 0.32078806f + offsetdistance * i, 6.4829397f);
                    manend = new Vector3(-0.57434386f, 0.32078806f + offsetdistance * (i + 1), 6.4829397f);
                    meshBuilder.AddPipe(manstart, manend, 0, ManifoldConstants.ManifoldDiameter, 32);
                    manifoldpipe.Geometry = meshBuilder.ToMeshGeometry3D();
                    manifoldpipe.Material = DiffuseMaterials.Black;
                    Banks.Add(manifoldpipe);
                }

            }
            // With two back-to-back rows, the first side's connection moves to row 1, next to the
            // other side, instead of staying at row 0.
            if (Rows == 2 && RackingTypeE == ManifoldConstants.RackingType.DOUBLE && startqty == 0) {
                manstart = new Vector3(-0.57434386f, 0.32078806f + offsetdistance * (1), 6.4829397f);
            }

            MeshGeometryModel3D mg = new MeshGeometryModel3D();
            MeshBuilder mb = new MeshBuilder();
            // The red connection pipe runs from manstart along -X for the length given by the
            // offset passed to the constructor.
            manend = new Vector3(manstart.X - offset, manstart.Y, manstart.Z);
            mb.AddPipe(manstart, manend, 0, 0.175f, 32);
            mg.Geometry = mb.ToMeshGeometry3D();
            mg.Material = DiffuseMaterials.Red;
            Banks.Add(mg);
            // For bank 1 with back-to-back racking, only the first side's pipe end becomes
            // ConnectionOrigin. In every other case each call overwrites it, so the last side
            // drawn wins.
            if (bankId == 1 && RackingTypeE == ManifoldConstants.RackingType.DOUBLE && startqty == 0) {
                ConnectionOrigin = manend; //first manifold from double sided rack is in middle of double rowf
            } else if (!(bankId == 1 && RackingTypeE == ManifoldConstants.RackingType.DOUBLE)) {
                ConnectionOrigin = manend; //any other time the first bank is a single-sided is fine to set connection to pipe
            }
        }

        public double GetMaxLength() {
            double maxLength = 0;
            foreach (Element3D e in Banks) {
                if (e is ManifoldBank bank) {
                    double length = bank.GetLength();
                    if (length > maxLength) {
                        maxLength = length;
                    }
                }
            }
            // Three-row banks add a fixed 0.8333333134651184 on top of the longest ManifoldBank
            // length.
            if (Rows == 3) {
                maxLength += 0.8333333134651184;
            }
            return maxLength;
        }

        private void buildModel() {
            float containeroffset = ManifoldConstants.ManifoldRowSpacing;
            containeroffset += 0.32078806f;

            // Adds one ManifoldBank per ManifoldSets entry, shifted along Y by the row pitch times
            // its index. With back-to-back racking, the set at index Rows instead gets
            // BackToBackContainerDistance plus the pitch times (Rows - 1). Example with 1 row: set
            // 1 sits at 0.9583333 rather than about 0.987.
            for (int i = 0; i < ManifoldSets.Count; i++) {
                ManifoldBank bank = new ManifoldBank(ManifoldSets[i]);
                if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE && Rows == i) {
                    bank.Transform = new TranslateTransform3D(0, ManifoldConstants.BackToBackContainerDistance + containeroffset * (i - 1), 0);
                } else {
                    bank.Transform = new TranslateTransform3D(0, containeroffset * i, 0);
                }
                Banks.Add(bank);
            }
            addManifoldConnections();


            ItemsSource = Banks;
        }

        private long getManifoldQuantity(long rowQuantity) {
            // Counts the manifolds needed to cover a row with groups of 3 and 2. It takes as many
            // 3s as fit, and if one container is left over it trades one 3 for two 2s. Examples: 7
            // gives 3+2+2, so 3 manifolds; 5 gives 2; 4 gives 2; 6 gives 2.
            long ret = (long)Math.Floor(rowQuantity / 3.0);
            rowQuantity -= ret * 3;
            if (rowQuantity % 2 == 1) {
                ret -= 1;
                rowQuantity += 3;
            }
            ret += rowQuantity / 2;
            return ret;
        }

        private void buildSets() {
            if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE) {
                buildBackToBackSets();
            } else {
                // A single-row bank that is not back-to-back puts all containers in one set and
                // skips the balancing.
                if (rows == 1) {
                    ManifoldSets.Add(ContainerQty);
                } else {
                    buildSetsWithQty(ContainerQty);
                }
            }
        }

        private void buildBackToBackSets() {
            //Evenly Distribute
            long set1Qty = (long)Math.Floor(containerQty / 2.0);
            long set2Qty = (long)Math.Ceiling(containerQty / 2.0);
            if (rows == 1) {
                ManifoldSets.Add(set1Qty);
                ManifoldSets.Add(set2Qty);
            } else {
                buildSetsWithQty(set1Qty);
                buildSetsWithQty(set2Qty);
                // Both sides are filled by this point, so ManifoldSets holds 2·Rows entries: the
                // first side, then the second.
                fixBackToBackSetQuantities();
            }
        }

        /// <summary>
        /// BackToBack racks created in sets, in contrast to regular row per contianer, per row style. confusing convention, but whatever. This function Ensures the back set is as long or longer as the front set
        /// </summary>
        private void fixBackToBackSetQuantities() {
            // Compares only the outer rows of each side. The first side ends with row 0 no longer
            // than its last row; the second side ends with its first row no shorter than its last.
            // Example, 11 containers in 2 rows: sets 3,2,3,3 become 2,3,3,3.
            if (Rows > 1) {
                if (Rows == 2) {
                    if (ManifoldSets[1] < ManifoldSets[0]) {
                        long tempswap = ManifoldSets[1];
                        ManifoldSets[1] = ManifoldSets[0];
                        ManifoldSets[0] = tempswap;
                    }

                    if (ManifoldSets[3] > ManifoldSets[2]) {
                        long tempswap = ManifoldSets[3];
                        ManifoldSets[3] = ManifoldSets[2];
                        ManifoldSets[2] = tempswap;
                    }
                } else if (Rows == 3) {
                    if (ManifoldSets[2] < ManifoldSets[0]) {
                        long tempswap = ManifoldSets[2];
                        ManifoldSets[2] = ManifoldSets[0];
                        ManifoldSets[0] = tempswap;
                    }

                    if (ManifoldSets[5] > ManifoldSets[3]) {
                        long tempswap = ManifoldSets[5];
                        ManifoldSets[5] = ManifoldSets[3];
                        ManifoldSets[3] = tempswap;
                    }
                }
            }
        }

        private void buildSetsWithQty(long containerQty) {
            long containerSetQuantityBeforeRemainderConsidered = 0;
            // Tries the floor and ceiling of the even split and keeps the floor only when it needs
            // strictly fewer manifolds, so ties go to the ceiling. Example, 10 containers over 3
            // rows: 3 needs 1 manifold and 4 needs 2, so 3 is used.
            long lowerBound = (long)Math.Floor(containerQty * 1.0 / rows);
            long upperBound = (long)Math.Ceiling(containerQty * 1.0 / rows);
            long containerSetQty = upperBound;
            if (getManifoldQuantity(lowerBound) < getManifoldQuantity(upperBound)) {
                containerSetQty = lowerBound;
            }
            MaxRowQty = containerSetQty;
            for (int i = 0; i < rows - 1; i++) {

                // With three rows, the middle row drops by one if the last row would otherwise get
                // fewer than two containers. Example: 7 containers start at 3 per row and end as
                // 3,2,2.
                if (i == 1 && rows == 3) {
                    if (containerQty - (containerSetQty * 2) < 2) {
                        containerSetQty--;
                    }
                }
                ManifoldSets.Add(containerSetQty);
                containerSetQuantityBeforeRemainderConsidered += containerSetQty;
            }
            // The last row takes whatever is left, so the rows always sum to containerQty; for
            // example, 10 over 3 rows gives 3,3,4.
            long remainderSetQty = containerQty - containerSetQuantityBeforeRemainderConsidered;
            if (remainderSetQty > MaxRowQty) {
                MaxRowQty = remainderSetQty;
            }
            ManifoldSets.Add(remainderSetQty);

            // Outside back-to-back racking, the last row is swapped with the first when it is
            // longer, so 3,3,4 becomes 4,3,3. Back-to-back sets are reordered later by
            // fixBackToBackSetQuantities.
            if (RackingTypeE != ManifoldConstants.RackingType.DOUBLE) {
                //put shorter than first in the back
                int lastrowidx = (int)Rows - 1;
                if (ManifoldSets[lastrowidx] > ManifoldSets[0]) {
                    long tempswap = ManifoldSets[0];
                    ManifoldSets[0] = ManifoldSets[lastrowidx];
                    ManifoldSets[lastrowidx] = tempswap;
                }
            }
        }
        public long GetCapQty() {
            // Fitting counts scale with the row count, and doubled for back-to-back; for 1 to 3
            // rows, exactly one of coupling, tee or cross is nonzero. Example, 3 back-to-back
            // rows: 6 caps, 4 elbows, 4 nipples, 2 crosses.
            return Rows * rackModifier();
        }
        private long rackModifier() {
            return RackingTypeE == ManifoldConstants.RackingType.DOUBLE ? 2 : 1;
        }
        public long GetCrossQty() {
            if (Rows != 3) {
                return 0;
            }
            return rackModifier();
        }


        //Webbing------
        private Dictionary<string, long> getSingleRowWebbing(long containerQty) {
            //Assumed that webbing board is one 5" lower to accept manifold outlet
            Dictionary<string, long> results = new Dictionary<string, long>();
            // Fixed codes cover 1 to 3 containers. Larger counts use one code per full group of 3;
            // the last group becomes the three-container code when nothing is left over, and a
            // remainder adds the one- or two-container code. Example, 7: two of 24207 and one
            // 25736.
            if (containerQty == 1) {
                results.Add("25736", 1);//25736
            } else if (containerQty == 2) {
                results.Add("24208", 1);//24208
            } else if (containerQty == 3) {
                results.Add("24206", 1);
            } else {
                long num3 = (long)Math.Floor(containerQty / 3.0);
                long rem = containerQty - num3 * 3L;
                if (rem == 0L) {
                    results.Add("24207", num3 - 1); //24207
                    results.Add("24206", 1);
                } else if (rem % 2L == 1L) {
                    results.Add("24207", num3);
                    results.Add("25736", 1);
                } else {
                    results.Add("24207", num3);
                    results.Add("24208", 1);
                }
            }
            return results;
        }
        private Dictionary<string, long> getDoubleRowWebbing(long containerQty) {
            Dictionary<string, long> results = new Dictionary<string, long>();
            if (containerQty == 1) {
                results.Add("25736", 1);//25736
            } else if (containerQty == 2) {
                results.Add("25739", 1);
            } else if (containerQty == 3) {
                results.Add("25739", 1);
                results.Add("25737", 1);
            } else if (containerQty == 4) {
                results.Add("25738", 1);
            } else if (containerQty == 5) {
                results.Add("24204", 1);
            } else if (containerQty == 6) {
                results.Add("24202", 1);
            } else {
                // Uses the same scheme in groups of 6. A remainder of 1 gives up one full group
                // and adds the six-container code plus 25737. Example, 13: one 24203, one 24202
                // and one 25737.
                long num3 = (long)Math.Floor(containerQty / 6.0);
                long rem = containerQty - num3 * 6L;
                if (rem == 0L) {
                    results.Add("24203", num3 - 1);
                    results.Add("24202", 1);
                } else if (rem == 1L) {
                    results.Add("24203", num3 - 1);
                    results.Add("24202", 1);
                    results.Add("25737", 1);
                } else if (rem == 2L) {
                    results.Add("24203", num3);
                    results.Add("25739", 1);
                } else if (rem == 3L) {
                    results.Add("24203", num3);
                    results.Add("25739", 1);
                    results.Add("25737", 1);
                } else if (rem == 4L) {
                    results.Add("24203", num3);
                    results.Add("25738", 1);
                } else if (rem == 5L) {
                    results.Add("24203", num3);
                    results.Add("24204", 1);
                }
            }
            return results;
        }
        private Dictionary<string, long> getTripleRowWebbing(long containerQty) {
            //Assumed that webbing board is one 5" lower to accept manifold outlet
            Dictionary<string, long> results = new Dictionary<string, long>();
            // Fewer than 3 containers returns an empty dictionary.
            if (containerQty < 3) {
                return results;
            } else if (containerQty == 3) {
                results.Add("25742", 1);
            } else if (containerQty == 4) {
                results.Add("25742", 1);
                results.Add("25737", 1);
            } else if (containerQty == 5) {
                results.Add("25742", 1);
                results.Add("25740", 1);
            } else if (containerQty == 6) {
                results.Add("25741", 1);
            } else if (containerQty == 7) {
                results.Add("25743", 1);
            } else if (containerQty == 8) {
                results.Add("24200", 1);
            } else if (containerQty == 9) {
                results.Add("24198", 1);
            } else {
                // Works in groups of 9. Remainders 0, 1 and 2 give up one full group in exchange
                // for the nine-container code, and remainders 3 to 8 reuse the codes of the 3-to-8
                // cases. Example, 20: one 24199, one 24198 and one 25740.
                long num3 = (long)Math.Floor(containerQty / 9.0);
                long rem = containerQty - num3 * 9;
                if (rem == 0) {
                    results.Add("24199", num3 - 1);
                    results.Add("24198", 1);
                } else if (rem == 1) {
                    results.Add("24199", num3 - 1);
                    results.Add("24198", 1);
                    results.Add("25737", 1);
                } else if (rem == 2) {
                    results.Add("24199", num3 - 1);
                    results.Add("24198", 1);
                    results.Add("25740", 1);
                } else if (rem == 3) {
                    results.Add("24199", num3);
                    results.Add("25742", 1);
                } else if (rem == 4) {
                    results.Add("24199", num3);
                    results.Add("25742", 1);
                    results.Add("25737", 1);
                } else if (rem == 5) {
                    results.Add("24199", num3);
                    results.Add("25742", 1);
                    results.Add("25740", 1);
                } else if (rem == 6) {
                    results.Add("24199", num3);
                    results.Add("25741", 1);
                } else if (rem == 7) {
                    results.Add("24199", num3);
                    results.Add("25743", 1);
                } else if (rem == 8) {
                    results.Add("24199", num3);
                    results.Add("24200", 1);
                }
            }
            return results;
        }
        private long getBankQty(long start, long end) {
            long qty = 0;
            // Sums ManifoldSets over the range [start, end); the list must hold at least end
            // entries.
            for (long j = start; j < end; j++) {
                qty += ManifoldSets[(int)j];
            }
            return qty;
        }
        private Dictionary<string, long> mergeParts(Dictionary<string, long> ret, Dictionary<string, long> merge) {
            // Adds merge's counts into ret in place and returns that same instance.
            foreach (KeyValuePair<string, long> kvp in merge) {
                if (ret.ContainsKey(kvp.Key)) {
                    ret[kvp.Key] += kvp.Value;
                } else {
                    ret[kvp.Key] = kvp.Value;
                }
            }
            return ret;
        }
        private Dictionary<string, long> getRacking (long maxWidth, Dictionary<long, SortedDictionary<long, string>> lookup) {
            Dictionary<string, long> ret = new Dictionary<string, long>();
            // The largest inner key counts as one full rack. Whole racks are taken first, then any
            // remainder uses the exact-length rack or else the smallest longer one. Example: a
            // longest row of 20 gives one 18 rack and one 3 rack; 7 gives one 9 rack. Rows must be
            // 1 to 3, or lookup[Rows] throws.
            long maxDepth = lookup[Rows].Keys.Max();
            long remainder = maxWidth;
            if (maxWidth > maxDepth) {
                long qty = Convert.ToInt64(Math.Floor(Convert.ToDouble(maxWidth) / maxDepth));
                ret[lookup[Rows][maxDepth]] = qty;
                remainder = maxWidth - (maxDepth * qty);
                if (remainder == 0) {
                    return ret;
                }
            }
            if (lookup[Rows].ContainsKey(remainder)) {
                ret[lookup[Rows][remainder]] = 1;
                return ret;
            }
            foreach (KeyValuePair<long, string> kvp in lookup[Rows]) {
                if (kvp.Key > remainder) {
                    ret[kvp.Value] = 1;
                    return ret;
                }
            }
            return ret;
        }
        public Dictionary<string, long> GetRacking() {
            // Sizes racking from the longest row only. Max throws on an empty ManifoldSets, which
            // is the state after failed validation.
            long maxWidth = ManifoldSets.Max();
            if (RackingTypeE == ManifoldConstants.RackingType.SINGLE) {
                return getRacking(maxWidth, ManifoldConstants.SingleSidedFloorMountRacks);
            } else if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE) {
                return getRacking(maxWidth, ManifoldConstants.DoubleSidedFloorMountRacks);
            } else if (RackingTypeE == ManifoldConstants.RackingType.WALL) {
                return getRacking(maxWidth, ManifoldConstants.WallMountRacks);
            }
            //unexpected racking enum
            return new Dictionary<string, long>();
        }
        private Dictionary<string, long> getBackToBackWebbing() {
            //hackish: containerQty is always route 1, ManifoldSet[1] is also set 1 in the back-to-back set.
            long qty1 = getBankQty(0, Rows);
            long qty2 = getBankQty(Rows, Rows * 2);
            Dictionary<string, long>? webbing1 = null;
            Dictionary<string, long>? webbing2 = null;
            if (Rows == 1) {
                webbing1 = getSingleRowWebbing(qty1);
                webbing2 = getSingleRowWebbing(qty2);

            } else if (Rows == 2) {
                webbing1 = getDoubleRowWebbing(qty1);
                webbing2 = getDoubleRowWebbing(qty2);
            } else if (Rows == 3) {
                webbing1 = getTripleRowWebbing(qty1);
                webbing2 = getTripleRowWebbing(qty2);
            }
            Dictionary<string, long> ret = new Dictionary<string, long>();
            if (webbing1 != null && webbing2 != null) {
                ret = mergeParts(ret, webbing1);
                ret = mergeParts(ret, webbing2);
            }
            return ret;
        }
        public Dictionary<string, long> GetWebbing() {
            if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE) {
                return getBackToBackWebbing();
            } else {
                // Non-back-to-back webbing is chosen by row count, but it always receives the
                // whole bank's container count.
                switch (Rows) {
                    case 1:
                        return getSingleRowWebbing(ContainerQty);
                    case 2:
                        return getDoubleRowWebbing(ContainerQty);
                    case 3:
                        return getTripleRowWebbing(ContainerQty);
                }
            }
            return new Dictionary<string, long>();
        }
        public long GetElbowQty() {
            return (Rows - 1) * rackModifier();
        }
        public long GetNippleQty() {
            return (Rows - 1) * rackModifier();
        }
        public long GetCouplingQty() {
            if (Rows != 1) {
                return 0;
            }
            return rackModifier();
        }
        public long GetTeeQty() {
            if (Rows != 2) {
                return 0;
            }
            return rackModifier();
        }
        private bool validateRows() {
            // Checks run in order, and the first failure sets Status and returns. Counts use
            // integer division: with 5 containers and 3 rows, 5/2 = 2 is below 3, so validation
            // fails.
            if (rows > containerQty) {
                Status = "Error, more rows specified than containers";
                return false;
            }
            if (containerQty / 2 < rows) {
                Status = "Not enough containers to form rows, minimum 2 containers per row";
                return false;
            }
            if (rows > 3 || rows < 1) {
                Status = "Invalid row quantity, max 3 min 1";
                return false;
            }
            if (RackingTypeE == ManifoldConstants.RackingType.DOUBLE) {
                // Back-to-back racking needs at least 4 containers per row (for 2 rows, 8/2 = 4
                // passes and 7/2 = 3 fails). It allows up to 36 containers per row, 18 per side,
                // matching the largest rack length.
                if (containerQty / 2 < rows * 2) {
                    Status = "Not enough containers to form rows, minimum 2 containers per row";
                    return false;
                }
                if (containerQty > Rows * 2 * 18) {
                    Status = "Too many containers in bank to provide default racking configuration. Consider more banks or rows.";
                    return false;
                }
            } else {
                // Other racking types allow at most 18 containers per row.
                if (containerQty > Rows * 18) {
                    Status = "Too many containers in bank to provide default racking configuration. Consider more banks, more rows, or back to back floor racking.";
                    return false;
                }
            }

            // Clearing Status marks the group Valid and raises StatusChanged.
            Status = "";
            return true;
        }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
