/*
 * Maps motor positions to a custom unit defined by a formula, and back. The formula, parser type,
 * valid range and unit name are serialisable settings that raise change notifications. The parser
 * is built on first use, or again when the stored formula differs from the one it was built with.
 * The forward direction evaluates the formula directly. The inverse samples the formula at 256
 * points across the allowed range, takes the three samples that come first after sorting by error,
 * and refines each with a Brent minimisation. All conversions take one lock, which also guards the
 * cached samples.
 */
namespace Mint.Abstractions
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.Serialization;
    using Accord.Math;
    using Accord.Math.Optimization;
    using Mint.Abstractions.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using org.mariuszgromada.math.mxparser;


    [DataContract]
    public class MotorSuperUnits : INotifyPropertyChanged
    {
        public MotorSuperUnits()
        {
        }

        public MotorSuperUnits(MotorSuperUnitsParserEnum parserType)
        {
            ParserType = parserType;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [DataMember]
        public string Expression
        {
            get
            {
                return _Expression;
            }

            set
            {
                if (string.Equals(_Expression, value, StringComparison.Ordinal))
                {
                    return;
                }

                _Expression = value;
                OnPropertyChanged(nameof(NeedToReInit));
                OnPropertyChanged(nameof(Expression));
            }
        }

        /// <summary>
        /// True once a parser exists but was built from an older formula, so conversions rebuild
        /// it. Before the first build it is false, and the Parser == null check triggers the build
        /// instead.
        /// </summary>
        private bool NeedToReInit => Parser != null && Parser.CurrentExpression != Expression;

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public MotorSuperUnitsParserEnum ParserType
        {
            get
            {
                return _ParserType;
            }

            set
            {
                if (_ParserType == value)
                {
                    return;
                }

                _ParserType = value;
                OnPropertyChanged(nameof(ParserType));
            }
        }

        [DataMember]
        public DoubleRange ValidUnitsRange
        {
            get
            {
                return _ValidUnitsRange;
            }

            set
            {
                if (Equals(_ValidUnitsRange, value))
                {
                    return;
                }

                _ValidUnitsRange = value;
                OnPropertyChanged(nameof(ValidUnitsRange));
            }
        }

        [DataMember]
        public string UnitName
        {
            get
            {
                return _UnitName;
            }

            set
            {
                if (string.Equals(_UnitName, value, StringComparison.Ordinal))
                {
                    return;
                }

                _UnitName = value;
                OnPropertyChanged(nameof(UnitName));
            }
        }

        private ISuperUnitsParser Parser
        {
            get
            {
                return _Parser;
            }

            set
            {
                if (Equals(_Parser, value))
                {
                    return;
                }

                _Parser = value;
                OnPropertyChanged(nameof(NeedToReInit));
                OnPropertyChanged(nameof(Parser));
            }
        }

        public string ExpressionParsingError
        {
            get
            {
                return _ExpressionParsingError;
            }

            private set
            {
                if (string.Equals(_ExpressionParsingError, value, StringComparison.Ordinal))
                {
                    return;
                }

                _ExpressionParsingError = value;
                OnPropertyChanged(nameof(ExpressionHasError));
                OnPropertyChanged(nameof(ExpressionParsingError));
            }
        }

        /// <summary>
        /// Compared with the empty string, so a null message from the parser also counts as an
        /// error.
        /// </summary>
        public bool ExpressionHasError => ExpressionParsingError != string.Empty;

        /// <summary>
        /// The range bounds are written into the existing DoubleRange object, so this class raises
        /// no ValidUnitsRange notification from this path. A changed Expression makes the next
        /// conversion rebuild the parser.
        /// </summary>
        public void TransferParameters(MotorSuperUnits fromWhom)
        {
            ParserType = fromWhom.ParserType;
            Expression = fromWhom.Expression;
            ValidUnitsRange.From = fromWhom.ValidUnitsRange.From;
            ValidUnitsRange.To = fromWhom.ValidUnitsRange.To;
            UnitName = fromWhom.UnitName;
        }

        /// <summary>
        /// Callers hold ParserLock. The cached samples are dropped because they were computed with
        /// the previous formula.
        /// </summary>
        private void InitializeParser()
        {
            if (ParserType == MotorSuperUnitsParserEnum.mXParser)
            {
                Parser = new MxParserSuperUnitsParser();
            }
            else
            {
                Parser = null;
            }

            ExpressionParsingError = Parser.CreateReturnError(Expression);

            _previewX = null;
            _previewY = null;
        }

        /// <summary>
        /// CreateReturnError also rebuilds the parser's expression, so the syntax check runs again
        /// even right after initialisation.
        /// </summary>
        public string GetParserError()
        {
            lock (ParserLock)
            {
                if (Parser == null || NeedToReInit)
                {
                    InitializeParser();
                }

                return Parser.CreateReturnError(Expression);
            }
        }

        /// <summary>
        /// Defaults to the identity formula x, so a new instance maps positions unchanged.
        /// </summary>
        private string _Expression = ISuperUnitsParserCommon.UnitsArgumentString;
        /// <summary>
        /// Guards parser rebuilds, evaluations and the sample cache. C# locks are re-entrant, so
        /// the inverse search can call the locked forward conversion from inside its own lock.
        /// </summary>
        private object ParserLock = new object();
        private MotorSuperUnitsParserEnum _ParserType;
        /// <summary>
        /// Effectively unbounded by default, so the motor limits passed to CalculatePositionInUnits
        /// decide the search range.
        /// </summary>
        private DoubleRange _ValidUnitsRange = new DoubleRange(-1e300, 1e300);
        private string _UnitName = "";
        private string _ExpressionParsingError = "";
        private ISuperUnitsParser _Parser;

        /// <summary>
        /// Returns NaN instead of evaluating when the formula has a syntax error.
        /// </summary>
        public double CalculatePositionInSuperUnits(double positionInUnits)
        {
            lock (ParserLock)
            {
                if (Parser == null || NeedToReInit)
                {
                    InitializeParser();
                }

                if (ExpressionHasError)
                {
                    return double.NaN;
                }

                var superUnitValue = Parser.CalculateValue(positionInUnits);
                return superUnitValue;
            }
        }

        /// <summary>
        /// Objective for the Brent search: the distance between the formula's value at a candidate
        /// position and the target, which is zero at an exact inverse.
        /// </summary>
        private double CalculateDiff(double positionInUnits, double targetSuperUnits)
        {
            var pos = CalculatePositionInSuperUnits(positionInUnits);
            return Math.Abs(pos - targetSuperUnits);
        }

        /// <summary>
        /// Inverts the formula numerically, so it needs no closed-form inverse. When several
        /// positions give the same value, the one with the smallest remaining error wins. NaN means
        /// no candidate passed the checks.
        /// </summary>
        public double CalculatePositionInUnits(double positionInSuperUnits, double minimalMotorPosition, double maximalMotorPosition)
        {
            lock (ParserLock)
            {
                if (Parser == null || NeedToReInit)
                {
                    InitializeParser();
                }

                if (ExpressionHasError)
                {
                    return double.NaN;
                }

                // The search range is the overlap of the configured range and the motor limits;
                // for example, -1e300..1e300 with limits 0..100 gives 0..100.
                var validFrom = Math.Max(ValidUnitsRange.From, minimalMotorPosition);
                var validTo = Math.Min(ValidUnitsRange.To, maximalMotorPosition);

                // Samples are reused only while both bounds match exactly; InitializeParser clears
                // them whenever the formula is rebuilt.
                if (!CheckIfPreviewIsValid(validFrom, validTo))
                {
                    CalculatePreview(validFrom, validTo);
                }

                var errors = Elementwise.Abs(_previewY.Subtract(positionInSuperUnits));
                // Three seeds let the search find several crossings. For x*x with target 4 on
                // -10..10, the samples nearest -2 and 2 both have small errors and can both be
                // seeds.
                var ascPositions = FindMinIndexex(errors, 3);

                // Sample spacing: 256 samples over 0..100 give 100/256 ≈ 0.39. Each refinement
                // window then spans two steps on either side of its seed, about 1.56 wide, clipped
                // to the motor limits.
                var step = Math.Abs(_previewX[1] - _previewX[0]);

                var potentialResults = new System.Collections.Generic.List<Tuple<double, double>>();
                for (var i = 0; i < ascPositions.Length; i++)
                {
                    var minIndex = ascPositions[i];
                    var center = _previewX[minIndex];
                    var from = Math.Max(center - step * 2, minimalMotorPosition);
                    var to = Math.Min(center + step * 2, maximalMotorPosition);
                    // The constructor's tolerance of 1e-6 is replaced by 1e-5, with at most 500
                    // iterations.
                    var search = new BrentSearch(x => CalculateDiff(x, positionInSuperUnits), from, to, 1e-6, 500)
                    {
                        Tolerance = 1e-5
                    };
                    // A candidate is kept only if the minimiser succeeded, the formula at the
                    // solution lies within 100 × 1e-5 = 1e-3 of the target, and the solution is
                    // inside the motor limits.
                    if (search.Minimize() &&
                        Math.Abs(CalculatePositionInSuperUnits(search.Solution) - positionInSuperUnits) <
                        search.Tolerance * 100 &&
                        search.Solution <= maximalMotorPosition && search.Solution >= minimalMotorPosition)
                    {
                        // Item1 is the remaining error and Item2 the position, so ordering by
                        // Item1 picks the closest match.
                        potentialResults.Add(Tuple.Create(search.Value, search.Solution));
                    }
                }

                var finalResult =
                    potentialResults
                        .OrderBy(x => x.Item1)
                        .FirstOrDefault();
                if (finalResult == null)
                {
                    return double.NaN;
                }

                return finalResult.Item2;
            }
        }



        /// <summary>
        /// Returns the first howMany indices that Tools.StableSort writes into byLocation; the
        /// caller uses them as the seeds for the refinement.
        /// </summary>
        private int[] FindMinIndexex(double[] data, int howMany)
        {
            var byLocation = new int[data.Length];
            Tools.StableSort(data, out byLocation);
            return new ArraySegment<int>(byLocation, 0, howMany).ToArray();
        }

        /// <summary>
        /// The stored bounds are compared exactly, so any change to the range or to the motor
        /// limits rebuilds the samples.
        /// </summary>
        private bool CheckIfPreviewIsValid(double minPos, double maxPos)
        {
            if (_previewX == null || _previewY == null)
            {
                return false;
            }

            if (minPos != _previewMinPos || maxPos != _previewMaxPos)
            {
                return false;
            }

            return true;
        }

        private const int PreviewCalculationPoints = 256;
        private double _previewMinPos;
        private double _previewMaxPos;

        /// <summary>
        /// Samples are evenly spaced from minPos in steps of range/256, so the last one is minPos +
        /// 255 steps and maxPos itself is never sampled. For example, 0..256 gives the samples 0,
        /// 1, …, 255.
        /// </summary>
        private void CalculatePreview(double minPos, double maxPos)
        {
            _previewMinPos = minPos;
            _previewMaxPos = maxPos;
            var range = Math.Abs(maxPos - minPos);

            _previewX = new double[PreviewCalculationPoints];
            _previewY = new double[PreviewCalculationPoints];
            for (var i = 0; i < PreviewCalculationPoints; i++)
            {
                var pos = minPos + (range / PreviewCalculationPoints) * i;
                var value = CalculatePositionInSuperUnits(pos);
                _previewX[i] = pos;
                _previewY[i] = value;
            }
        }

        private double[] _previewX;
        private double[] _previewY;
    }
}
