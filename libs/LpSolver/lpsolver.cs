using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.OrTools.LinearSolver;
using OptimisationHelpers;
using static NGettext.Wpf.Translation;

namespace LpSolver
{
    /// <summary>
    /// The omni fit as a linear program: every cell of a field gets a cut and a fill (both at
    /// least 0), its design height being elevation + fill − cut, and the total cut and fill is
    /// made as small as the limits allow. The program is solved by Google OR-Tools (GLOP).
    /// The field is indexed [row, col]; its X, the slope direction, runs along the columns.
    /// </summary>
    public class lpsolver
    {
        /// <summary>Fall kept between a cell and the neighbour it drains to, in metres.</summary>
        private const double DRAINAGE_FALL = 0.0001;

        // Neighbour steps by bearing / 45, as AccumulatedFlow numbers them: the first index
        // (row here) grows at 90°, the second (col) at 180°.
        private static readonly int[] dRows = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly int[] dCols = { -1, -1, 0, 1, 1, 1, 0, -1 };

        /// <summary>
        /// Solves the design and returns the cut/fill of each cell (fill positive, 0 for null
        /// cells, the change to the existing design's height where it holds one), or null when the
        /// progress callback asked to stop. Limits: per region the directional and cross slopes,
        /// the cut and fill depth and the design height; over the field the balance (fill − cut /
        /// compaction ratio = import − export), the total cut and fill and the rate of change of
        /// the directional slope. With gilgai busting every cell of siltMask (the compass bearing,
        /// in field index terms, to the neighbour it drains to, as AccumulatedFlow gives it; the
        /// null value where it drains nowhere) is kept above that neighbour. best tells whether the
        /// solution is optimal. progress gets (percent, description) and, while solving, (9999,
        /// null) to ask whether to stop; it returns true to stop.
        /// Throws ConstraintClashException or InvalidModelException for limits that contradict each
        /// other and NoValidSolutionException when no design meets them.
        /// </summary>
        public double[,] Optimise(Field field, ref DesignLimits limits, ref bool best, double[,] siltMask, Func<int, string, bool> progress)
        {
            best = false;
            var clashes = limits.Validate();
            if (clashes.Count == 1)
                throw clashes[0];
            if (clashes.Count > 1)
                throw new AggregateException(_("The design limits contradict each other"), clashes);

            if (progress?.Invoke(0, _("Building the design model...")) == true)
                return null;

            var solver = Solver.CreateSolver("GLOP");
            int rows = field.Rows, cols = field.Cols;
            double cellArea = limits.XDistance * limits.YDistance;
            var existing = limits.ExistingField;

            // Variables of the free cells; cells held by the existing design are constants.
            var cut = new Variable[rows, cols];
            var fill = new Variable[rows, cols];
            var vars = new List<(OmniVarType type, int row, int col)>();
            var variables = new List<Variable>();
            double maxCut = limits.RegionLims.Where(r => r.MaxCutVolume != null).Select(r => r.MaxCutVolume.Value).DefaultIfEmpty(double.PositiveInfinity).Min();
            double maxFill = limits.RegionLims.Where(r => r.MaxFillVolume != null).Select(r => r.MaxFillVolume.Value).DefaultIfEmpty(double.PositiveInfinity).Min();
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    if (field[row, col] == null || existing?[row, col] != null)
                        continue;
                    cut[row, col] = solver.MakeNumVar(0, maxCut, $"c{row}_{col}");
                    fill[row, col] = solver.MakeNumVar(0, maxFill, $"f{row}_{col}");
                    vars.Add((OmniVarType.Cut, row, col));
                    variables.Add(cut[row, col]);
                    vars.Add((OmniVarType.Fill, row, col));
                    variables.Add(fill[row, col]);
                }
            }

            bool has(int row, int col) => row >= 0 && col >= 0 && row < rows && col < cols && field[row, col] != null;
            double baseHeight(int row, int col) => existing?[row, col] ?? field[row, col].Value;

            // lower <= sum(weight * design height) + constant <= upper, for cells that hold values.
            void addHeights(double lower, double upper, params (int row, int col, double weight)[] terms)
            {
                double constant = terms.Sum(t => t.weight * baseHeight(t.row, t.col));
                if (terms.All(t => cut[t.row, t.col] == null))
                    return;
                var constraint = solver.MakeConstraint(lower - constant, upper - constant);
                foreach (var (row, col, weight) in terms)
                {
                    if (cut[row, col] == null)
                        continue;
                    constraint.SetCoefficient(fill[row, col], constraint.GetCoefficient(fill[row, col]) + weight);
                    constraint.SetCoefficient(cut[row, col], constraint.GetCoefficient(cut[row, col]) - weight);
                }
            }

            double lowerOrInfinity(double? value) => value ?? double.NegativeInfinity;
            double upperOrInfinity(double? value) => value ?? double.PositiveInfinity;

            foreach (var region in limits.RegionLims)
            {
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        if (!has(row, col))
                            continue;
                        if (region.MinHeight != null || region.MaxHeight != null)
                            addHeights(lowerOrInfinity(region.MinHeight), upperOrInfinity(region.MaxHeight), (row, col, 1));
                        // Slope in percent = 100 * (here - next) / distance.
                        if ((region.DirectionalSlopeLowerPerCent != null || region.DirectionalSlopeUpperPerCent != null) && has(row, col + 1))
                            addHeights(lowerOrInfinity(region.DirectionalSlopeLowerPerCent) * region.XDistance / 100, upperOrInfinity(region.DirectionalSlopeUpperPerCent) * region.XDistance / 100,
                                (row, col, 1), (row, col + 1, -1));
                        if ((region.CrossSlopeLowerPerCent != null || region.CrossSlopeUpperPerCent != null) && has(row + 1, col))
                            addHeights(lowerOrInfinity(region.CrossSlopeLowerPerCent) * region.YDistance / 100, upperOrInfinity(region.CrossSlopeUpperPerCent) * region.YDistance / 100,
                                (row, col, 1), (row + 1, col, -1));
                        if (region.BustGilgais && siltMask != null && siltMask[row, col] != field.NullValue)
                        {
                            int direction = (int)Math.Round(siltMask[row, col] / 45) % 8;
                            int toRow = row + dRows[direction], toCol = col + dCols[direction];
                            if (has(toRow, toCol))
                                addHeights(DRAINAGE_FALL, double.PositiveInfinity, (row, col, 1), (toRow, toCol, -1));
                        }
                    }
                }
            }

            var objective = solver.Objective();
            foreach (var variable in variables)
                objective.SetCoefficient(variable, 1);

            // Change of the directional slope between neighbouring steps, per metre:
            // 100 * (z0 - 2 z1 + z2) / X / X.
            if (limits.MaxRateOfChangeInSlopePercent != null || limits.MaxRateOfChangeInSlopePercentTarget != null)
            {
                double limit = upperOrInfinity(limits.MaxRateOfChangeInSlopePercent) * limits.XDistance * limits.XDistance / 100;
                double target = upperOrInfinity(limits.MaxRateOfChangeInSlopePercentTarget) * limits.XDistance * limits.XDistance / 100;
                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col + 2 < cols; col++)
                    {
                        if (!has(row, col) || !has(row, col + 1) || !has(row, col + 2))
                            continue;
                        var terms = new[] { (row, col, 1.0), (row, col + 1, -2.0), (row, col + 2, 1.0) };
                        if (!double.IsInfinity(limit))
                            addHeights(-limit, limit, terms);
                        if (target < limit)
                            addSoftLimit(solver, objective, cut, fill, terms, baseHeight, target);
                    }
                }
            }

            // Volumes: fill - cut / ratio = import - export.
            var balance = solver.MakeConstraint((limits.ImportFillM - limits.ExportCutM) / cellArea - constantBalance(field, existing, limits.VolumeChangeAcceptableScalar),
                                                (limits.ImportFillM - limits.ExportCutM) / cellArea - constantBalance(field, existing, limits.VolumeChangeAcceptableScalar));
            var totalCut = solver.MakeConstraint(double.NegativeInfinity, upperOrInfinity(limits.MaxCutVolumeTotal) / cellArea);
            var totalFill = solver.MakeConstraint(double.NegativeInfinity, upperOrInfinity(limits.MaxFillVolumeTotal) / cellArea);
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    if (cut[row, col] == null)
                        continue;
                    balance.SetCoefficient(fill[row, col], 1);
                    balance.SetCoefficient(cut[row, col], -1 / limits.VolumeChangeAcceptableScalar);
                    totalCut.SetCoefficient(cut[row, col], 1);
                    totalFill.SetCoefficient(fill[row, col], 1);
                }
            }
            objective.SetMinimization();

            if (progress?.Invoke(10, _("Optimising the design...")) == true)
                return null;

            // Solved on a worker so the caller can be asked, while it runs, whether to stop.
            var solving = Task.Run(() => solver.Solve());
            bool stopped = false;
            while (!solving.Wait(200))
            {
                if (!stopped && progress?.Invoke(OptimisationHub.PROGRESS_UNCHANGED_CHECK_FOR_EXIT, null) == true)
                {
                    stopped = true;
                    solver.InterruptSolve();
                }
            }
            var status = solving.Result;
            field.SolverExitStatus = (int)status;
            if (stopped)
                return null;
            if (status != Solver.ResultStatus.OPTIMAL && status != Solver.ResultStatus.FEASIBLE)
                throw new NoValidSolutionException(_("No design meets all of the limits. Try relaxing some of them."));

            best = status == Solver.ResultStatus.OPTIMAL;
            progress?.Invoke(100, null);
            var values = variables.Select(v => v.SolutionValue()).ToArray();
            return Field.ConstructCutFill(values, vars, existing, field);
        }

        /// <summary>
        /// What the cells held by the existing design add to fill − cut / ratio, in cell units.
        /// </summary>
        private static double constantBalance(Field field, Field existing, double ratio)
        {
            if (existing == null)
                return 0;
            double total = 0;
            for (int row = 0; row < field.Rows; row++)
            {
                for (int col = 0; col < field.Cols; col++)
                {
                    if (field[row, col] == null || existing[row, col] == null)
                        continue;
                    double change = existing[row, col].Value - field[row, col].Value;
                    total += change > 0 ? change : change / ratio;
                }
            }
            return total;
        }

        /// <summary>
        /// |sum(weight * height)| <= target + excess, with the excess (at least 0) added to the
        /// objective.
        /// </summary>
        private static void addSoftLimit(Solver solver, Objective objective, Variable[,] cut, Variable[,] fill,
            (int row, int col, double weight)[] terms, Func<int, int, double> baseHeight, double target)
        {
            var excess = solver.MakeNumVar(0, double.PositiveInfinity, "");
            objective.SetCoefficient(excess, 1);
            double constant = terms.Sum(t => t.weight * baseHeight(t.row, t.col));
            var above = solver.MakeConstraint(double.NegativeInfinity, target - constant);
            var below = solver.MakeConstraint(-target - constant, double.PositiveInfinity);
            above.SetCoefficient(excess, -1);
            below.SetCoefficient(excess, 1);
            foreach (var (row, col, weight) in terms)
            {
                if (cut[row, col] == null)
                    continue;
                above.SetCoefficient(fill[row, col], above.GetCoefficient(fill[row, col]) + weight);
                above.SetCoefficient(cut[row, col], above.GetCoefficient(cut[row, col]) - weight);
                below.SetCoefficient(fill[row, col], below.GetCoefficient(fill[row, col]) + weight);
                below.SetCoefficient(cut[row, col], below.GetCoefficient(cut[row, col]) - weight);
            }
        }
    }
}
