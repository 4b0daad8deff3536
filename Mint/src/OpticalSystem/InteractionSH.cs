/*
 * Parses, normalizes, matches and expands interaction strings, where "-" separates device stages
 * and ">" separates override segments within one stage. Positions count from the right.
 * ShrinkOrExtendForSpecificDevice keeps or NON-pads the right end, and CalculateDeviceIndex
 * ignores leading NON stages. DoesExpandedInteractionMatch right-aligns two strings and compares
 * them stage by stage, honouring the "*"/empty, "@", "#" and bracket-list wildcards.
 * GenerateAllSimpleInteractions replaces wildcard stages with concrete options from a per-position
 * table, then drops every interaction whose parent (leftmost device removed) is not listed before
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Mint.OpticalSystem
{
    public static class InteractionSH
    {
        public static string Non { get { return "NON"; } }
        public static string Sig { get { return "SIG"; } }
        public static string Idl { get { return "IDL"; } }
        public static string SH { get { return "SH"; } }
        public static string TH { get { return "TH"; } }
        public static string SF { get { return "SF"; } }
        public static string ArbitraryOut { get { return "ArbitraryOut"; } }
        public static string DFG { get { return "DFG"; } }
        public static string DFX { get { return "DFX"; } }
        public static string DFP { get { return "DFP"; } }
        public static string DFM { get { return "DFM"; } }
        /// <summary>
        /// Wildcards: "@" accepts anything at its position and "#" anything but NON. "*" (or an
        /// empty stage) accepts anything, and in DoesExpandedInteractionMatch it also turns NON
        /// stages to its left into "@".
        /// </summary>
        public static string Any { get { return "@"; } }
        public static string AnyExceptNon { get { return "#"; } } 
        public static string Star { get { return "*"; } } 
        public static string Separator { get { return "-"; } }
        public static string SameLevelSeparator { get { return ">"; } }

        /// <summary>
        /// An empty stage, as produced by splitting "SH--TH" or a trailing "-", counts as a star.
        /// </summary>
        public static bool IsInteractionStar(string name)
        {
            return (name== ""|| name==Star);
        }
        public static bool IsInteractionAnyExceptNon(string name)
        {
            return (name == AnyExceptNon);
        }
        public static bool IsInteractionAny(string name)
        {
            return (name == Any);
        }

        /// <summary>
        /// ArbitraryOut and DFX are not accepted here, so ConvertTypeToBasicType yields "" for them
        /// even though BasicTypeToInteractionTypeEnum maps them.
        /// </summary>
        public static bool IsBasicTypeKnown(string basicType)
        {
            if(basicType==Non) { return true; }
            if (basicType == Sig) { return true; } 
            if (basicType == Idl) { return true; } 
            if(basicType==SH) { return true; } 
            if(basicType==TH) { return true; } 
            if(basicType==SF) { return true; } 
            if(basicType==DFG) { return true; }
            if (basicType == DFP) { return true; }
            if (basicType == DFM) { return true; }
            return false;
        }

        /// <summary>
        /// Only NON, SIG and IDL are abbreviated, to "", "S" and "I". Every other name comes back
        /// unchanged.
        /// </summary>
        public static string NameToShortName(string name)
        {
            if (name == Non) { return string.Empty; }
            if (name == Sig) { return "S"; } 
            if (name == Idl) { return "I"; } 
            if(name==SH) { return name; } 
            if(name==TH) { return name; } 
            if(name==SF) { return name; }
            if (name == DFG) { return name; }
            if (name == DFP) { return name; }
            if (name == DFG) { return name; }
            if (name == DFM) { return name; }
            return name;
        }

        /// <summary>
        /// NON, SIG and IDL become "Non", "Sig" and "Idl". Any other name, including a lowercase
        /// one, is returned unchanged.
        /// </summary>
        public static string CapitalizeName(string name)
        {
            if(name==Non||name==Sig||name==Idl)
            {
                return name.Substring(0, 1) + name.Substring(1).ToLowerInvariant();
            }
            return name;
        }

        /// <summary>
        /// Uppercases, strips every leading "NON-" prefix, and returns the remaining stage count
        /// minus one: the zero-based position of the leftmost real device, counted from the right.
        /// Example: "non-non-SH-TH" becomes "SH-TH" and gives 1. A lone "NON" has no "NON-" prefix
        /// and gives 0.
        /// </summary>
        public static int CalculateDeviceIndex(this string interaction)
        {
            interaction = interaction.ToUpperInvariant();
            while (interaction.IndexOf(Non+Separator, StringComparison.Ordinal) ==0)
            {
                interaction = interaction.Substring((Non + Separator).Length);
            }


            return SplitFullInteraction(interaction).Count - 1;
        }

        /// <summary>
        /// Takes the leftmost override segment, then its first run of capital letters, and returns
        /// that run only if IsBasicTypeKnown accepts it. Example: "SH2&gt;TH" gives "SH2" and then
        /// "SH". Lowercase input or an unknown run such as "DFX" gives "".
        /// </summary>
        public static string ConvertTypeToBasicType(string type)
        {
            var capped = GetLastOverride(type);
            var regex = new Regex("([A-Z])+");
            var match=regex.Match(capped);
            if(!match.Success)
            {
                return "";
            }
            if(IsBasicTypeKnown(match.Value))
            {
                return match.Value;
            }

            return "";
        }

        /// <summary>
        /// Returns exactly deviceIndex+1 uppercased stages, either cutting stages from the left or
        /// adding leading NON stages. Example: "A-B-C-D" with 1 keeps "C-D", and "SH" with 2
        /// becomes "NON-NON-SH".
        /// </summary>
        public static string ShrinkOrExtendForSpecificDevice(this string originalInteraction, int deviceIndex)
        {
            originalInteraction = originalInteraction.ToUpper();
            var interactions = SplitFullInteraction(originalInteraction);
            if (interactions.Count - deviceIndex - 1 < 0)
            {
                string fullInteraction2 = "";
                for (int j = interactions.Count; j <= deviceIndex; j++)
                {
                    fullInteraction2 = fullInteraction2 + InteractionSH.Non + InteractionSH.Separator;
                }
                return fullInteraction2+originalInteraction;
            }

            string fullInteraction = interactions[interactions.Count - deviceIndex - 1];
            for (int j = interactions.Count - deviceIndex; j < interactions.Count; j++)
            {
                fullInteraction = fullInteraction + InteractionSH.Separator + interactions[j];
            }

            return fullInteraction;
        }

        /// <summary>
        /// Keeps the rightmost overrideIndex+1 segments. Example: "A&gt;B&gt;C" has index 2.
        /// overrideIndex 0 returns "C", 1 returns "B&gt;C", and 2 or more returns the input
        /// unchanged.
        /// </summary>
        public static string ShrinkForSpecificOverride(string originalInteraction, int overrideIndex)
        {
            var index = CalculateOverrideIndex(originalInteraction);

            if(overrideIndex >= index)
            {
                return originalInteraction;
            }


            var interactions = originalInteraction.Split(SameLevelSeparator.ToCharArray()).ToList();
            return string.Join(SameLevelSeparator, interactions.Skip(index - overrideIndex));
        }

        public static InteractionTypeEnum BasicTypeToInteractionTypeEnum(string basicType)
        {
            if (basicType == Sig) { return InteractionTypeEnum.SIG; }
            if (basicType == Idl) { return InteractionTypeEnum.IDL; }
            if(basicType==Non) { return InteractionTypeEnum.NON; }
            if(basicType==SH) { return InteractionTypeEnum.SH; }
            if(basicType==TH) { return InteractionTypeEnum.TH; }
            if(basicType==SF) { return InteractionTypeEnum.SF; }
            if(basicType==ArbitraryOut) { return InteractionTypeEnum.ArbitraryOut; }
            if(basicType==DFG) { return InteractionTypeEnum.DFG; }
            if(basicType==DFX) { return InteractionTypeEnum.DFX; }
            if (basicType == DFP) { return InteractionTypeEnum.DFP; }
            if (basicType == DFM) { return InteractionTypeEnum.DFM; }

            return InteractionTypeEnum.Other;
        }
        /// <summary>
        /// Concatenates the short names of all stage basic types (NON dropped, SIG as S, IDL as I)
        /// and rewrites SHSH as FH. The input comes back unchanged when it has one stage, when a
        /// stage has no known basic type, or when every stage is NON. A single non-NON type is
        /// returned alone. Example: "NON-SH-SH" gives "FH", "SIG-SH" gives "SSH", and "NON-TH"
        /// gives "TH".
        /// </summary>
        public static string CreateShortNameForFullInteraction(string fullName)
        {
            var interactionSoFar = SplitFullInteraction(fullName);
            if (interactionSoFar.Count < 2)
            {
                return fullName;
            }
            var basicTypes = interactionSoFar.Select(x => ConvertTypeToBasicType(x)).ToList();
            if (basicTypes.Contains(""))
            {
                return fullName;
            }

            var typesOtherThanNon = basicTypes.Where(x => x != Non).ToList();

            if (typesOtherThanNon.Count == 0)
            {
                return fullName;
            }
            if (typesOtherThanNon.Count < 2)
            {
                return typesOtherThanNon.First();
            }

            return string.Join(string.Empty, 
                basicTypes.Select(x => NameToShortName(x))
            ).Replace(SH + SH, "FH");
        }
        /// <summary>
        /// Trims spaces around every stage and every override segment but keeps inner spaces: " SH
        /// &gt; TH - SIG " becomes "SH&gt;TH-SIG".
        /// </summary>
        public static string TrimIllegalWhitespaces(this string fullName)
        {
            return JointInteractions(SplitFullInteraction(fullName).Select(d => d.Trim()).Select(d => string.Join(InteractionSH.SameLevelSeparator, SplitOneStageToSimpleOverrides(d).Select(s => s.Trim()))));
        }

        public static List<string> SplitFullInteraction(this string fullName)
        {
            return fullName.Split(Separator.ToCharArray()).ToList();
        }

        public static string JointInteractions(params string[] argsstring)
        {
            return String.Join(Separator, argsstring);
        }

        public static string JointInteractions(IEnumerable<string> argsstring)
        {
            return String.Join(Separator, argsstring);
        }
        /// <summary>
        /// Counts every stage, including leading NON ones, so "NON-SH" gives 2 while
        /// CalculateDeviceIndex gives 0.
        /// </summary>
        public static int NumberOfDevicesInInteraction(string fullName)
        {
            return fullName.Split(Separator.ToCharArray()).Count();
        }

        /// <summary>
        /// Removes the leftmost real device and any NON stages that then lead. A single-device
        /// interaction gives "". Example: "SH-NON-TH" has index 2. Cutting to index 1 gives
        /// "NON-TH", whose own index 0 then yields "TH".
        /// </summary>
        public static string ShortenInteractionByOneRealOpticalDevice(string fullName)
        {
            int index = CalculateDeviceIndex(fullName);

            if (index == 0)
            {
                return "";
            }
            var oneLevelUp = ShrinkOrExtendForSpecificDevice(fullName, index - 1);
            return ShrinkOrExtendForSpecificDevice(oneLevelUp, CalculateDeviceIndex(oneLevelUp));
        }
        /// <summary>
        /// Combines the configured interactions that fullName matches as a pattern with those that
        /// match fullName as patterns. Distinct keeps the first occurrence of each.
        /// </summary>
        public static List<string> FindMatchingInteractions(string fullName, List<string> allFullInteractionsInConfiguration)
        {
            var interactionToCheck = allFullInteractionsInConfiguration.Where(x => DoesExpandedInteractionMatch(fullName, x)).ToList();
            
            // also check the interactions of lower level, since we check if they can actually generate our interaction
            var interactionsOfLowerLevel = allFullInteractionsInConfiguration.Where(x => DoesExpandedInteractionMatch(x, fullName)).ToList();
            
            interactionToCheck.AddRange(interactionsOfLowerLevel);

            return interactionToCheck.Distinct().ToList();
        }
        /// <summary>
        /// The hyphen is absent because stages are split on it before checking. Lowercase letters
        /// pass because the input is uppercased first.
        /// </summary>
        public static char[] LegalCharactersForShortInteraction { get { return "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789() _*@#[]>".ToCharArray(); } }

        /// <summary>
        /// Returns each disallowed character once, in order of first appearance. An empty result
        /// means all characters are allowed. Example: "sh-t.h" gives ".".
        /// </summary>
        public static string CheckForInvalidCharactersInInteraction(string fulllName)
        {
            return new string(SplitFullInteraction(fulllName.ToUpperInvariant()).SelectMany(x => x.ToCharArray().Where(y => !LegalCharactersForShortInteraction.Contains(y))).Distinct().ToArray());
        }
        /// <summary>
        /// Counts the "&gt;" separators: "A&gt;B&gt;C" gives 2, and a stage without overrides gives
        /// 0.
        /// </summary>
        public static int CalculateOverrideIndex(string oneStageInteraction)
        {
            return oneStageInteraction.Split(SameLevelSeparator.ToCharArray()).Count()-1;
        }
        /// <summary>
        /// Builds cumulative override chains starting from the right: "A&gt;B&gt;C" gives "C",
        /// "B&gt;C", "A&gt;B&gt;C".
        /// </summary>
        public static List<string> SplitOneStageToOverrides(string oneStageInteraction)
        {
            var overrides = oneStageInteraction.Split(SameLevelSeparator.ToCharArray()).ToList();
            if (overrides.Count() == 1)
            {
                return overrides;
            }
            List<string> result = new List<string>();
            string currentType = "";
            for (int j = overrides.Count - 1; j >= 0; --j)
            {
                currentType = currentType == "" ? overrides[j] : overrides[j] + SameLevelSeparator + currentType;
                result.Add(currentType);
            }
            return result;
        }
        public static List<string> SplitOneStageToSimpleOverrides(this string oneStageInteraction)
        {
            return oneStageInteraction.Split(SameLevelSeparator.ToCharArray()).ToList();
        }

        /// <summary>
        /// Uses fullInteractionToExpand as the pattern. Example: "SH-[TH][SF]" against "SH-SF" pads
        /// both to "NON-SH-[TH][SF]" and "NON-SH-SF". The first two stages are equal, and [TH, SF]
        /// shares SF with [SF], so the result is true.
        /// </summary>
        public static bool DoesExpandedInteractionMatch(this string fullInteractionToExpand, string checkIfThisMatch)
        {
            if(fullInteractionToExpand == checkIfThisMatch)
            {
                return true;
            }
            var i1numberDevices = NumberOfDevicesInInteraction(fullInteractionToExpand);
            var i2numberDevices = NumberOfDevicesInInteraction(checkIfThisMatch);

            // Padding both strings to this index gives each max+1 stages, so both gain at least
            // one leading NON and positions line up from the right.
            var numberOfDevicesToCheck = Math.Max(i1numberDevices, i2numberDevices);

            var fullInteractionExpanded = SplitFullInteraction(ShrinkOrExtendForSpecificDevice(fullInteractionToExpand, numberOfDevicesToCheck));

            // A star lets everything to its left vary, so NON stages there, including the padding,
            // become "@".
            var indexOfStar = fullInteractionExpanded.FindIndex(x => IsInteractionStar(x));

            if (indexOfStar != -1)
            {
                for (int i = 0; i < indexOfStar; ++i)
                {
                    if (fullInteractionExpanded[i] == Non)
                    {
                        fullInteractionExpanded[i] = Any;
                    }
                }
            }

            var checkIfThisMatchExpanded = SplitFullInteraction(ShrinkOrExtendForSpecificDevice(checkIfThisMatch, numberOfDevicesToCheck));

            //check each
            for (int i = 0; i < fullInteractionExpanded.Count; ++i)
            {
                // Despite the names, rightList expands leftItem and leftList expands rightItem.
                // Each expansion is a bracket list's entries, the leftmost override, or the item
                // itself.
                var leftItem = fullInteractionExpanded[i].ToUpperInvariant();
                var rightList = ExpandInteractionMatcher(leftItem);

                var rightItem = checkIfThisMatchExpanded[i].ToUpperInvariant();
                var leftList = ExpandInteractionMatcher(rightItem);

                if(leftItem == rightItem)
                {
                    continue;
                }

                if (IsInteractionStar(leftItem))
                {
                    continue;
                }
                if (IsInteractionStar(rightItem))
                {
                    continue;
                }
                if(IsInteractionAny(leftItem))
                {
                    // special rule
                    continue;
                }
                if (IsInteractionAny(rightItem))
                {
                    // special rule
                    continue;
                }

                // "#" on the pattern side accepts any item but NON.
                if(IsInteractionAnyExceptNon(leftItem)&&rightItem!=Non)
                {
                    continue;
                }

                // Two items match when their expansions share an entry, which also covers a plain
                // item listed inside the other item's brackets.
                if (leftList.Intersect(rightList).Count()>0)
                {
                    continue;
                }
                // "#" on the checked side is accepted when the pattern item can stand for
                // something other than NON.
                if (rightList.Count(x => x != Non) > 0 && IsInteractionAnyExceptNon(rightItem))
                {
                    //special rule
                    continue;
                }
                if (ExpandInteractionMatcher(leftItem).Contains(rightItem))
                {
                    continue;
                }
                return false;
            }


            return true;
        }

        /// <summary>
        /// After a stable sort by CalculateDeviceIndex, removes each nonzero-index interaction
        /// whose parent (computed as in ShortenInteractionByOneRealOpticalDevice) is not found
        /// earlier. Removal happens in place, so dropping a parent also drops its descendants.
        /// Example: without "TH", "SH-TH" is dropped, and so is "SF-SH-TH".
        /// </summary>
        public static List<string> GenerateAllSimpleInteractions(List<string> allInteractions)
        {
            if (allInteractions.Count == 0)
            {
                return new List<string>();
            }
            List<string>[] allPossibleInteractionsTable=null;
            if (allInteractions.Any(x => !IsInteractionSimple(x)))
            {

                allPossibleInteractionsTable = GenerateAllPossibleInteractionsTable(allInteractions);
            }

            var interactions = new List<string>();
            foreach (var item in allInteractions)
            {
                if (IsInteractionSimple(item))
                {
                    interactions.Add(item);
                }
                else
                {
                    interactions.AddRange(
                        GenerateSimpleInteractionsFromNonSimple(item, allPossibleInteractionsTable));
                }
            }

            interactions = interactions.OrderBy(x => CalculateDeviceIndex(x)).ToList();

            for (int i = 0; i < interactions.Count; ++i)
            {
                var it = interactions[i];
                var index = CalculateDeviceIndex(it);
                if (index == 0)
                {
                    continue;
                }
                var oneLevelUp = ShrinkOrExtendForSpecificDevice(it, index - 1);
                var oneLevelUpusingInteractions =
                    ShrinkOrExtendForSpecificDevice(oneLevelUp, CalculateDeviceIndex(oneLevelUp));
                // A parent always has a smaller device index, so after the sort it can only appear
                // before i.
                if (!interactions.Take(i).Any(x=> x== oneLevelUpusingInteractions))
                {
                    interactions.RemoveAt(i);
                    // Stepping i back ensures the entry that shifted into slot i is still checked.
                    --i;
                    continue;
                }
            }

            return interactions;
        }

        /// <summary>
        /// An interaction is simple when it has no wildcard, bracket, override separator or empty
        /// stage.
        /// </summary>
        public static bool IsInteractionSimple(string interaction)
        {
            return !interaction.Contains(Star) && !interaction.Contains(Any) && !interaction.Contains(AnyExceptNon) && !interaction.Contains("[")&& !interaction.Contains(InteractionSH.SameLevelSeparator)
                && !SplitFullInteraction(interaction).Any(x => IsInteractionStar(x));
        }

        /// <summary>
        /// Parts are reversed so that position i counts from the right and lines up with
        /// allPossibleInteractionsTable[i]. The table is non-null here and as long as the longest
        /// interaction. A non-simple part is replaced by the table entries it matches as a pattern,
        /// reduced to their leftmost override. If a part matches nothing, the product is empty and
        /// so is the result.
        /// </summary>
        static List<string> GenerateSimpleInteractionsFromNonSimple(string nonSimpleInteraction, List<string>[] allPossibleInteractionsTable)
        {
            var parts = SplitFullInteraction(nonSimpleInteraction);
            parts.Reverse();
            List<string>[] possibleInteractionsForSeparetedString = new List<string>[parts.Count];
            for (int i = 0; i < parts.Count; ++i)
            {
                possibleInteractionsForSeparetedString[i] = new List<string>();
                var calibrated = parts[i];
                if (IsInteractionSimple(calibrated))
                {
                    possibleInteractionsForSeparetedString[i].Add(calibrated);
                }
                else
                {
                    // generate options for us
                    var generatedMatchingInteractions = allPossibleInteractionsTable[i]
                        .Where(x => DoesExpandedInteractionMatch(calibrated, x)).ToList();

                    var generatedMatchingInteractionssplit = generatedMatchingInteractions.Select(x => GetLastOverride(x));
                    possibleInteractionsForSeparetedString[i].AddRange(generatedMatchingInteractionssplit);

                }
            }

            var allInteractions = GenerateInteractionsFromMatchedTable(possibleInteractionsForSeparetedString);

            return allInteractions;
        }
        /// <summary>
        /// Returns the leftmost "&gt;" segment, for example "A" for "A&gt;B&gt;C", or the whole
        /// string when there is no "&gt;".
        /// </summary>
        public static string GetLastOverride(string interaction)
        {
            return interaction.Split(SameLevelSeparator.ToCharArray()).FirstOrDefault();
        }

        /// <summary>
        /// For each position counted from the right, collects the distinct leftmost real devices
        /// that concrete interactions place there. NON is added at every position except 0, so the
        /// rightmost stage always needs a real device. Example: "SH", "TH-SH" and "SF" give [SH,
        /// SF] at position 0 and [TH, NON] at position 1.
        /// </summary>
        static List<string>[] GenerateAllPossibleInteractionsTable(List<string> allInteractions)
        {

            // generate matrix of String[number of devices][ possible elements matching]

            var numberOfDevices = allInteractions.Select(x => NumberOfDevicesInInteraction(x)).Max();

            List<string>[] mappingOfFirstInteraction = new List<string>[numberOfDevices];

            for (int i = 0; i < numberOfDevices; ++i)
            {
                mappingOfFirstInteraction[i] = new List<string>();
            }

            foreach (var interaction in allInteractions)
            {
                var calculateDeviceIndex = CalculateDeviceIndex(interaction);

                // if its not the first - we will soon add non;
                var firstInteraction = SplitFullInteraction(interaction).First();
                // An interaction whose leftmost stage is NON, a wildcard or a multi-entry bracket
                // list contributes nothing, so "NON-SF" adds no entry.
                if (firstInteraction == Non || IsInteractionStar(firstInteraction)
                    || IsInteractionAny(firstInteraction)
                    || IsInteractionAnyExceptNon(firstInteraction)
                    || ExpandInteractionMatcher(firstInteraction).Count() > 1)
                {
                    continue;
                }


                mappingOfFirstInteraction[calculateDeviceIndex].Add(firstInteraction);
            }

            for (int i = 0; i < numberOfDevices; ++i)
            {
                if (i != 0)
                {
                    mappingOfFirstInteraction[i].Add(Non);
                }

                mappingOfFirstInteraction[i] = mappingOfFirstInteraction[i].Distinct().ToList();
            }

            return mappingOfFirstInteraction;
        }

        /// <summary>
        /// Enumerates the Cartesian product like an odometer, with the last index advancing
        /// fastest. Each combination is reversed back to left-to-right order and joined with "-".
        /// Example: [[SH],[NON,TH]] gives "NON-SH", then "TH-SH". An empty option list makes the
        /// product 0, so nothing is generated.
        /// </summary>
        static List<string> GenerateInteractionsFromMatchedTable(List<string>[] matched)
        {
            if (matched == null || matched.Length == 0)
            {
                throw new ArgumentException("matched is null or empty.", "matched");
            }

            // Length is the number of different numbers, each number has matched[i].Count possible values
            // we try to achieve all possible combinations

            var expectedCount = matched.Aggregate(1, (int oldCount, List<string> x) => oldCount * x.Count);

            int[] indices = new int[matched.Length];
            List<string> lst = new List<string>(expectedCount);

            for (int i = 0; i < expectedCount; ++i)
            {
                var listOfInteractions = new List<string>();
                for (int j = 0; j < indices.Length; ++j)
                {
                    listOfInteractions.Add(matched[j][indices[j]]);
                }

                listOfInteractions.Reverse();

                var interaction = JointInteractions(listOfInteractions);
                
                lst.Add(interaction);

                indices[indices.Length - 1]++;
                // transfer from right to left
                for (int j = indices.Length - 1; j >= 0; --j)
                {
                    // Walking downward means a carry into j-1 is checked in the same pass. After
                    // the final combination, every index wraps back to 0.
                    if (indices[j] == matched[j].Count)
                    {
                        indices[j] = 0;
                        if (j > 0)
                        {
                            indices[j - 1]++;
                        }
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// The match is non-greedy, so "[SH][TH]" yields two matches instead of one spanning both.
        /// </summary>
        static Regex regex = new Regex(@"\[(.*?)\]");

        /// <summary>
        /// Text with "&gt;" yields only its leftmost override. Otherwise, the contents of each
        /// bracket pair are returned and text outside the brackets is dropped: "[SH][TH]" gives SH
        /// and TH.
        /// </summary>
        public static List<string> ExpandInteractionMatcher(string type)
        {
            if (!type.Contains("[") && !type.Contains("]") && !type.Contains(SameLevelSeparator))
            {
                return new List<string>() { type };
            }
            if(type.Contains(SameLevelSeparator))
            {
                var splitLastOverride = GetLastOverride(type);
                return new List<string>() { splitLastOverride };
            }

            var matches =regex.Matches(type);

            return matches.Cast<Match>().Select(m => m.Value.Substring(1, m.Value.Length - 2)).ToList();
        }
    }
}
