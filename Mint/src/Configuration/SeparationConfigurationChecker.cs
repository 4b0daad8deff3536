/*
 * Validates a separation-device configuration and its image files and collects every problem found
 * as a list of SanityCheckItem, rather than stopping at the first one. CheckSanity checks index
 * uniqueness across devices, then goes down each device to its messengers and motor position
 * curves. Both kinds of curve go through the shared generic CheckPositionCurvePositions, which
 * checks wavelength ranges and interaction types. CheckImagesSize checks the pixel sizes of image
 * files separately, and FormatToString turns any item list into one text line per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Mint.OpticalSystem;
using Mint.Services;
using MoreLinq;
using Utils;
using Path = System.IO.Path;

namespace Mint.Configuration
{
    public class SeparationConfigurationChecker
    {
        /// <summary>
        /// Entry point for configuration checks. Duplicate device indexes are reported first, once
        /// per repeated index, with the index itself as the item's path. Each device is still
        /// checked on its own afterwards, so one configuration can yield both kinds of item.
        /// </summary>
        public List<SanityCheckItem> CheckSanity(SeparationDevicesConfiguration conf,
            List<MotorData> motors, List<string> availableImages)
        {
            var result = new List<SanityCheckItem>();

            //checking that indexes are unique
            foreach (var i in conf.SeparationDevices.GroupBy(x => x.Index).Where(x => x.Count() > 1).Select(x => x.Key).ToList())
            {
                result.Add(new SanityCheckItem($"Multiple separation devices with the same index {i}.", i.ToString()));
            }

            foreach (var device in conf.SeparationDevices)
            {
                var resultForDevice = CheckDevice(device, motors, availableImages);
                result.AddRange(resultForDevice);
            }

            return result;
        }

        /// <summary>
        /// Opens each listed file under imagesFolder and reports size problems. Any exception while
        /// loading or reading the image becomes a single "invalid/corrupt" item for that file.
        /// </summary>
        public List<SanityCheckItem> CheckImagesSize(List<string> availableImages, string imagesFolder)
        {
            var result = new List<SanityCheckItem>();
            foreach (var image in availableImages)
            {
                var path = Path.Combine(imagesFolder, image);
                try
                {
                    // The using declaration disposes the loaded image at the end of each loop
                    // pass, so file handles are not held across the whole list.
                    using var f = System.Drawing.Image.FromFile(path);
                    // Each dimension falls into at most one of the two bands: 350 to 499 px gets
                    // the 500 px message, and below 350 gets the 350 px message. For a 400x300
                    // image, width gets the 500 px item, height gets the 350 px item, and the area
                    // of 120000 gets the 0.40 megapixel item.
                    if (f.Height < 500 && f.Height >= 350)
                    {
                        result.Add(new SanityCheckItem("Image height should be at least 500px.", image, false));
                    }

                    if (f.Width < 500 && f.Width >= 350)
                    {
                        result.Add(new SanityCheckItem("Image width should be at least 500px.", image, false));
                    }

                    if (f.Height < 350)
                    {
                        result.Add(new SanityCheckItem("Image height should be at least 350px.", image));
                    }

                    if (f.Width < 350)
                    {
                        result.Add(new SanityCheckItem("Image width should be at least 350px.", image));
                    }

                    // The area bands follow the same pattern: 400000 to 799999 pixels gets one
                    // message, and anything below 400000 gets the other.
                    if (f.Height * f.Width < 800000 && f.Height * f.Width >= 400000)
                    {
                        result.Add(new SanityCheckItem("Image resolution should be at least 0.80 megapixels.", image, false));
                    }

                    if (f.Height * f.Width < 400000)
                    {
                        result.Add(new SanityCheckItem("Image resolution should be at least 0.40 megapixels.", image, false));
                    }

                    if (Math.Max(f.Height, f.Width) > 5000)
                    {
                        result.Add(new SanityCheckItem("Image height or width should not be bigger tha 5000px.", image, false));
                    }
                }
                catch
                {
                    result.Add(new SanityCheckItem("Image seems invalid/corrupt.", image));
                }
            }

            return result;
        }

        /// <summary>
        /// Produces one line per item: the path parts joined by "=&gt;", then a colon and the
        /// description. A path of "Dev" and "Msg" gives "Dev=&gt;Msg: text".
        /// </summary>
        public string FormatToString(List<SanityCheckItem> items)
        {
            return string.Join(Environment.NewLine, 
                items.Select(x => $"{string.Join("=>", x.LogicalPath)}: {x.Description}"));
        }

        /// <summary>
        /// Checks one device for repeated motor and messenger indexes, then checks each messenger
        /// and each motor curve. The device title is passed to AddPathItem on every child result
        /// list before those items are merged into the result.
        /// </summary>
        private List<SanityCheckItem> CheckDevice(SeparationDevice device,  
            List<MotorData> motors, 
            List<string> availableImages)
        {
            var result = new List<SanityCheckItem>();
            //checking that motor indexes are unique
            foreach (var i in device.MotorPositionCurves.GroupBy(x => x.Index).Where(x => x.Count() > 1).Select(x => x.First().MotorTitle).ToList())
            {
                result.Add(CreateItem($"Same motor used multiple times in separation device: {i}.", device));
            }

            //checking that message indexes are unique
            foreach (var i in device.Messengers.GroupBy(x => x.Index).Where(x => x.Count() > 1).Select(x => x.Key).ToList())
            {
                result.Add(CreateItem($"Messsenger with the same index used multiple times in separation device: {i}.", device));
            }

            foreach (var messenger in device.Messengers)
            {
                var messengerErrors = CheckMessenger(messenger, motors, availableImages);
                messengerErrors.AddPathItem(device.Title);
                result.AddRange(messengerErrors);
            }

            foreach (var curve in device.MotorPositionCurves)
            {
                var curveErrors = CheckMotorPositionsCurve(curve, motors);
                curveErrors.AddPathItem(device.Title);
                result.AddRange(curveErrors);
            }

            return result;
        }

        /// <summary>
        /// Each message point needs non-blank text or a non-blank image. When an image name is set,
        /// it must appear exactly in availableImages, since the comparison is a plain string
        /// Contains. The range and interaction checks shared with motor curves run afterwards,
        /// keyed by the messenger title.
        /// </summary>
        private List<SanityCheckItem> CheckMessenger(SeparationMessenger messenger, 
            List<MotorData> motors, List<string> availableImages)
        {
            var result = new List<SanityCheckItem>();
            foreach (var point in messenger.Points)
            {
                //either text or image must be valid
                if (string.IsNullOrWhiteSpace(point.Image) && string.IsNullOrWhiteSpace(point.Text))
                {
                    result.Add(CreateItem($"Message for interaction {point.InteractionType} and wavelength range {point.Input.From.ToNiceString(6)} - {point.Input.To.ToNiceString(6)} has neither text nor image set.", messenger));
                }

                if (!string.IsNullOrWhiteSpace(point.Image) && !availableImages.Contains(point.Image))
                {
                    result.Add(CreateItem($"Picture {point.Image} for interaction {point.InteractionType} and wavelength range {point.Input.From.ToNiceString(6)} - {point.Input.To.ToNiceString(6)} does not exist.", messenger));
                }
            }

            result.AddRange(CheckPositionCurvePositions(messenger, messenger.Title));
            
            return result;

        }

        /// <summary>
        /// Finds the motor whose Index matches the curve's Index. If none matches, the item lists
        /// all available motor indexes, for example "Available motors are: 0, 1.", and the position
        /// checks are skipped. The range and interaction checks still run either way.
        /// </summary>
        private List<SanityCheckItem> CheckMotorPositionsCurve(SeparationMotorPositionCurve curve, List<MotorData> motors)
        {
            var result = new List<SanityCheckItem>();
            var motor = motors.FirstOrDefault(x => x.Index == curve.Index);
            if (motor == null)
            {
                result.Add(CreateItem($"Invalid separation motor index {curve.Index}. Available motors are: {string.Join(", ", motors.Select(x => x.Index))}.", curve));
                 
            }
            else
            {
                result.AddRange(CheckMotorPositionCurveMotorPositions(curve, motor));
            }

            result.AddRange(CheckPositionCurvePositions(curve, curve.MotorTitle));

            return result;
        }

        /// <summary>
        /// Checks that motor positions (named and numbered) exist and are in range
        /// </summary>
        private List<SanityCheckItem> CheckMotorPositionCurveMotorPositions(SeparationMotorPositionCurve curve, MotorData motor)
        {
            var result = new List<SanityCheckItem>();

            // The check starts from the point's Output value and replaces it with the named
            // position's value only when the name is found.
            foreach (var point in curve.Points)
            {
                var position = point.Output;
                if (point.UseNamedPositionToResolveValue)
                {
                    var named = motor.NamedPositions.FirstOrDefault(x => x.Name == point.NamedPosition);
                    // When the name is missing, position keeps Output and the range check below
                    // still runs on it, so one point can produce two items.
                    if (named == null)
                    {
                        result.Add(CreateItem($"Motor position for interaction {point.InteractionType} " +
                                              $"and wavelength range {point.Input.From.ToNiceString(6)} - {point.Input.To.ToNiceString(6)} nm " +
                                              $"uses named position {point.NamedPosition} that cannot be found in motor {motor.Title} named postions list.", curve));
                    }
                    else
                    {
                        position = named.Position;
                    }
                }
                
                // Valid positions are 0 through MaximalPosition, both ends included. With a
                // maximum of 1000, the value 1000 passes and -1 fails.
                if (position < 0 || position > motor.MaximalPosition)
                {
                    result.Add(CreateItem($"Motor position for interaction {point.InteractionType} " +
                                          $"and wavelength range {point.Input.From.ToNiceString(6)} - {point.Input.To.ToNiceString(6)} nm is out of range of valid motor positions.", curve));

                }

            }

            return result;
        }


        /// <summary>
        /// Shared per-point checks for messengers and motor curves: empty wavelength range, blank
        /// or malformed interaction type, device index derived from the interaction, override use,
        /// misuse of the @ and # symbols, and whitespace around parts. Overlaps between ranges are
        /// checked afterwards over the whole curve.
        /// </summary>
        private List<SanityCheckItem> CheckPositionCurvePositions<T>(SeparatorPositionCurveBase<T> curve, string identifier) where T : SeparationCurvePointBase
        {
            var result = new List<SanityCheckItem>();

            foreach (var line in curve.Points)
            {
                // An empty range is reported but does not stop the interaction-type checks on the
                // same point.
                if(line.Input.IsEmpty)
                    result.Add(new SanityCheckItem($"Wavelength range {line.Input.From.ToNiceString(6)} - {line.Input.To.ToNiceString(6)} nm for interaction {line.InteractionType} is empty.", identifier));
                
                if (string.IsNullOrWhiteSpace(line.InteractionType))
                {
                    result.Add(new SanityCheckItem($"Interaction type for wavelength range {line.Input.From.ToNiceString(6)} - {line.Input.To.ToNiceString(6)} nm is empty.", identifier));
                }
                else
                {
                    //a message for "*" does not require a parent device index. it is enough if the type does not start with phase or beta, the rest is valid.
                    if (!InteractionSH.IsInteractionStar(line.InteractionType))
                    {
                        var idx = InteractionSH.CalculateDeviceIndex(line.InteractionType);
                        // The index derived from the interaction text must equal the index of the
                        // device that owns this curve.
                        if (idx != curve.ParentSeparationDevice.Index)
                        {
                            result.Add(new SanityCheckItem($"Invalid interaction type {line.InteractionType}. Separation device index calculated by interaction is {idx}, expected {curve.ParentSeparationDevice.Index} by parent separation device.", identifier));
                        }
                    }

                    // A positive override index is rejected, and the message suggests the form
                    // GetLastOverride returns instead.
                    if (InteractionSH.CalculateOverrideIndex(line.InteractionType) > 0)
                    {
                        result.Add(new SanityCheckItem($"Invalid interaction type {line.InteractionType}. Use only last override in separation configuration: e.g. write {InteractionSH.GetLastOverride(line.InteractionType)} if you want to use interaction {line.InteractionType}.", identifier));
                    }

                    // The first part of the split interaction is skipped here, so only the later
                    // parts are tested for the Any and AnyExceptNon symbols.
                    foreach (var s in InteractionSH.SplitFullInteraction(line.InteractionType).Skip(1)) 
                    {
                        //length 1 means this is a beta part (that itself comprises / char
                        if (s.Length > 1)
                        {
                            if (s.Contains(InteractionSH.Any) || s.Contains(InteractionSH.AnyExceptNon))
                            {
                                result.Add(new SanityCheckItem($"Invalid interaction type : {line.InteractionType}. Can't combine symbols @, # with anything.", identifier));
                            }

                        }
                    }
                    // This loop covers every part, including the first. Each part must equal its
                    // trimmed form.
                    foreach (var s in InteractionSH.SplitFullInteraction(line.InteractionType))
                    {
                        if (s.Trim().Length != s.Length)
                        {
                            result.Add(new SanityCheckItem($"Invalid interaction type : {line.InteractionType}. Stage identifier can't start or end with whitespace.", identifier));
                        }
                    }
                }
                
            }

            result.AddRange(CheckForOverLappingRanges(curve, identifier));
            
            // The duplicate check runs only when no earlier problem was found for this curve,
            // including overlaps.
            if (result.Count == 0)
            {
                result.AddRange(CheckForDuplicatesWithDiferentInteractions(curve, identifier));
            }

            return result;
        }

        /// <summary>
        /// Points with the same non-blank interaction type are paired with each other through a
        /// Cartesian product, and pairs of a point with itself are dropped by reference. A pair is
        /// reported when the Diff of its range intersection exceeds 0.0001. For example, 400–500
        /// and 450–600 intersect at 450–500.
        /// </summary>
        private static List<SanityCheckItem> CheckForOverLappingRanges<T>(SeparatorPositionCurveBase<T> curve,
            string identifier) where T : SeparationCurvePointBase
        {
            // Every overlapping pair appears twice, as (A, B) and (B, A), and gives the same text.
            // DistinctBy on description plus joined path collapses the two into one item.
            var dupes = (from z in curve.Points.GroupBy(x => x.InteractionType)
                    .Where(x => !string.IsNullOrWhiteSpace(x.Key)).
                        Where(x => x.Count() > 1)
                         from y in z.Cartesian(z, Tuple.Create)
                         .Where(y => !ReferenceEquals(y.Item1, y.Item2))
                         .Where(y => y.Item1.Input.FindIntersection(y.Item2.Input).Diff > 0.0001)
                         select new SanityCheckItem(
                                 $"Two entries for same interaction {y.Item1.InteractionType} overlap in wavelength range {y.Item1.Input.FindIntersection(y.Item2.Input).ToNiceString(5)} nm.",
                                 identifier))
                .DistinctBy(x => x.Description + x.JoinedLogicalPath).ToList();
            return dupes;
        }

        /// <summary>
        /// Dispatches on the runtime type of the curve, so only motor curves and messengers are
        /// handled. Any other subclass of SeparatorPositionCurveBase throws instead.
        /// </summary>
        private List<SanityCheckItem> CheckForDuplicatesWithDiferentInteractions<T>(SeparatorPositionCurveBase<T> curve,
            string identifier) where T : SeparationCurvePointBase
        {
            if (curve is SeparationMotorPositionCurve m)
            {
                return CheckForDuplicatesWithDiferentInteractionsMotor(m, identifier);
            }

            if (curve is SeparationMessenger me)
            {
                return CheckForDuplicatesWithDiferentInteractionsMessenger(me, identifier);
            }
            throw new ArrayTypeMismatchException("Unexecpcted type: " + curve.GetType().FullName);
        }

        private List<SanityCheckItem> CheckForDuplicatesWithDiferentInteractionsMotor(SeparationMotorPositionCurve curve,
            string identifier)
        {
            var result = new List<SanityCheckItem>();
            return result;
        }

        private List<SanityCheckItem> CheckForDuplicatesWithDiferentInteractionsMessenger(SeparationMessenger curve,
            string identifier)
        {
            var result = new List<SanityCheckItem>();
            return result;
        }

        /// <summary>
        /// The three CreateItem overloads choose the path identifier for an item: the device title,
        /// the messenger title, or the motor title for motor curves.
        /// </summary>
        private SanityCheckItem CreateItem(string description, SeparationDevice device)
        {
            return new SanityCheckItem(description, device.Title);
        }

        private SanityCheckItem CreateItem(string description, SeparationMessenger messenger)
        {
            return new SanityCheckItem(description, messenger.Title);
        }

        private SanityCheckItem CreateItem(string description, SeparationMotorPositionCurve curve)
        {
            return new SanityCheckItem(description, curve.MotorTitle);
        }
    }
}
