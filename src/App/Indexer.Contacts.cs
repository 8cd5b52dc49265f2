/*
 * Turns each stored contact into a sort key, keeps a list of those keys (Clauses) in step with the
 * contact store, and renders a second display line from a key. Keys are built from name parts and
 * settings templates in BuildSortKey, which calls BuildDisplayName and ExtractBracketSuffix.
 * LoadContacts fills Clauses from scratch, and UpdateClause patches one clause after a store
 * change. Clauses and Nodes are shared state: each clause lists in ShortValues the Nodes holding
 * its category text, and Codes[0] of a node counts how many clauses use it. The two fixed nodes
 * that LoadContacts adds must come first, because AddClauseText begins its search at position 2.
 */
namespace App
{
    internal partial class Indexer
    {
        /// <summary>
        /// Builds the display name of a contact from the name template in SettingsLoader.NameTemplate, or
        /// copies the fallback when the setting flag is off. The result has spaces trimmed, so an
        /// empty part leaves no stray separators at the ends.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void BuildDisplayName(ref PhoneStatusWindow.ContactGeneralInfo info, ref string name, ref string fallback)
        {
            // With the flag off, the caller's fallback is copied unchanged, so no settings
            // template is applied at all.
            if (!SettingsLoader.IsEnabledFlag)
            {
                name = fallback;
                return;
            }

            // Null fields become empty strings, so every TextLength and ReplaceText call below
            // gets a string.
            string lastPart = info.GeneralField4 ?? "";
            string firstPart = info.GeneralField3 ?? "";
            if (TextLength(lastPart) > 0)
            {
                // An empty part skips its template, so the part stays empty rather than becoming a
                // template with nothing in it.
                lastPart = (string)ReplaceText(SettingsLoader.LastNameTemplate, AppStrings.Resources2.byz(24674), lastPart);
            }
            if (TextLength(firstPart) > 0)
            {
                firstPart = (string)ReplaceText(SettingsLoader.FirstNameTemplate, AppStrings.Resources2.byz(24682), firstPart);
            }

            // The marker of the middle position is replaced with an empty string, because this
            // method has no middle-name source.
            object composed = ReplaceText(ReplaceText(ReplaceText(SettingsLoader.NameTemplate, AppStrings.Resources2.byz(24690), firstPart), AppStrings.Resources2.byz(24702), ""), AppStrings.Resources2.byz(24714), lastPart);
            char[] separators = new char[1];
            separators[0] = ' ';
            // Trimming only spaces removes the separators the template leaves when the first or
            // last part is empty; a separator in the middle stays.
            name = ((string)composed).Trim(separators);
        }

        /// <summary>
        /// Returns the trailing bracket group with both brackets kept, or an empty string when
        /// there is none. "Acme [AC]" gives "[AC]", "[]" gives "[]", and "a]b]" gives "", because a
        /// second ']' is met before any '['.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string ExtractBracketSuffix(string text)
        {
            string result = "";
            // A text of one character cannot hold both brackets, so it ends early.
            if (text == null || TextLength(text) <= 1)
            {
                return result;
            }
            if (CharAt(text, TextLength(text) - 1) != ']')
            {
                return result;
            }

            // The scan starts one before the closing bracket and walks left until it finds the
            // nearest '['.
            for (int index = TextLength(text) - 2; index >= 0; index--)
            {
                if (CharAt(text, index) == '[')
                {
                    result = (string)Slice(text, index, TextLength(text) - index);
                    return result;
                }
                if (CharAt(text, index) == ']')
                {
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Gives a new key on every call, so ShortValues always starts empty. The tertiary value
        /// comes from GeneralField11 trimmed and is returned through the out parameter even when
        /// the key itself does not keep it. The bracketAsPrimary flag decides whether the text
        /// inside a trailing bracket group becomes the primary key.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private SortKey BuildSortKey(ref PhoneStatusWindow.ContactGeneralInfo info, bool keepRaw, bool truncate, bool bracketAsPrimary, out string tertiaryValue)
        {
            SortKey key = new SortKey();
            string preferredName = info.GeneralField15 ?? "";
            string alternateName = info.GeneralField16 ?? "";
            tertiaryValue = (string)TrimText(info.GeneralField11 ?? "");

            // GeneralField15 and GeneralField16 take precedence: if either has text, the composed
            // name parts and the bracket handling are skipped entirely.
            if (TextLength(preferredName) > 0 || TextLength(alternateName) > 0)
            {
                if (!SettingsLoader.IsEnabledFlag)
                {
                    // With the flag off, both keys hold the preferred name.
                    alternateName = preferredName;
                }
                key.SecondaryKey = preferredName;
                key.PrimaryKey = alternateName;
                key.TertiaryKey = tertiaryValue;
                // A tertiary value that begins the secondary key is dropped, so it is not shown
                // twice. With Secondary "Acme Ltd" and Tertiary "Acme", the slice "Acme" matches
                // and Tertiary becomes "". An empty tertiary also matches, because its slice has
                // length zero.
                if (TextLength(key.SecondaryKey) >= TextLength(key.TertiaryKey)
                    && AreEqual(Slice(key.SecondaryKey, 0, TextLength(key.TertiaryKey)), key.TertiaryKey))
                {
                    key.TertiaryKey = "";
                }
            }
            else
            {
                bool useTertiaryAsName = false;
                string lastName = info.GeneralField8 ?? "";
                string firstName = info.GeneralField6 ?? "";
                string bracketSource = info.GeneralField9 ?? "";
                string middleName = "";
                string part1 = "";
                string part2 = "";

                if (TextLength(lastName) > 0)
                {
                    lastName = (string)ReplaceText(SettingsLoader.LastNameTemplate, AppStrings.Resources2.byz(24726), lastName);
                }
                if (TextLength(firstName) > 0)
                {
                    firstName = (string)ReplaceText(SettingsLoader.FirstNameTemplate, AppStrings.Resources2.byz(24734), firstName);
                }
                // The middle name is read only when its template has text, so an empty template
                // leaves it out even when GeneralField7 is set.
                if (TextLength(SettingsLoader.MiddleNameTemplate) > 0)
                {
                    middleName = info.GeneralField7 ?? "";
                    if (TextLength(middleName) > 0)
                    {
                        middleName = (string)ReplaceText(SettingsLoader.MiddleNameTemplate, AppStrings.Resources2.byz(24742), middleName);
                    }
                }
                // GeneralField1 and GeneralField2 are read the same way, each only when
                // SettingsLoader.xh or SettingsLoader.xl has text.
                if (TextLength(SettingsLoader.xh) > 0)
                {
                    part1 = info.GeneralField1 ?? "";
                    if (TextLength(part1) > 0)
                    {
                        part1 = (string)ReplaceText(SettingsLoader.xh, AppStrings.Resources2.byz(24750), part1);
                    }
                }
                if (TextLength(SettingsLoader.xl) > 0)
                {
                    part2 = info.GeneralField2 ?? "";
                    if (TextLength(part2) > 0)
                    {
                        part2 = (string)ReplaceText(SettingsLoader.xl, AppStrings.Resources2.byz(24758), part2);
                    }
                }

                // Five parts are filled into the same NameTemplate that BuildDisplayName uses, and
                // the trimmed result becomes the secondary key.
                object composed = ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(SettingsLoader.NameTemplate, AppStrings.Resources2.byz(24766), firstName), AppStrings.Resources2.byz(24778), middleName), AppStrings.Resources2.byz(24790), lastName), AppStrings.Resources2.byz(24802), part1), AppStrings.Resources2.byz(24814), part2);
                char[] separators = new char[1];
                separators[0] = ' ';
                key.SecondaryKey = ((string)composed).Trim(separators);

                // Without GeneralField9, the primary key comes from BuildDisplayName, with the
                // secondary key as its fallback.
                if (TextLength(bracketSource) <= 0)
                {
                    BuildDisplayName(ref info, ref key.PrimaryKey, ref key.SecondaryKey);
                    // When no name part produced text, the tertiary value stands in as the name.
                    // With the flag on, the primary key is GeneralField5.
                    if (TextLength(key.SecondaryKey) <= 0 && TextLength(key.PrimaryKey) <= 0)
                    {
                        useTertiaryAsName = true;
                        key.SecondaryKey = tertiaryValue;
                        if (!SettingsLoader.IsEnabledFlag)
                        {
                            key.PrimaryKey = key.SecondaryKey;
                        }
                        else
                        {
                            key.PrimaryKey = info.GeneralField5 ?? "";
                        }
                    }
                }
                else
                {
                    string bracket = ExtractBracketSuffix(bracketSource);
                    if (TextLength(bracket) <= 0)
                    {
                        // With no trailing bracket group, GeneralField9 is either the whole
                        // secondary key or is joined to it through SettingsLoader.xn.
                        if (TextLength(key.SecondaryKey) <= 0)
                        {
                            key.SecondaryKey = bracketSource;
                        }
                        else
                        {
                            key.SecondaryKey = (string)ReplaceText(ReplaceText(SettingsLoader.xn, AppStrings.Resources2.byz(24850), key.SecondaryKey), AppStrings.Resources2.byz(24862), bracketSource);
                        }
                        BuildDisplayName(ref info, ref key.PrimaryKey, ref key.SecondaryKey);
                    }
                    else
                    {
                        // Stripping the first and last characters keeps only the inner text:
                        // "[AC]" becomes "AC", and "[]" becomes "", which the defaults below then
                        // fill.
                        if (bracketAsPrimary)
                        {
                            key.PrimaryKey = bracket.Remove(0, 1);
                            key.PrimaryKey = key.PrimaryKey.Remove(TextLength(key.PrimaryKey) - 1, 1);
                        }
                        else
                        {
                            BuildDisplayName(ref info, ref key.PrimaryKey, ref key.SecondaryKey);
                        }

                        // Removing the bracket group leaves the remainder, for example "Acme "
                        // from "Acme [AC]". That remainder is joined to the secondary key through
                        // SettingsLoader.xo, or becomes the key when the key is empty.
                        bracketSource = (string)ReplaceText(bracketSource, bracket, "");
                        if (TextLength(bracketSource) > 0)
                        {
                            if (TextLength(key.SecondaryKey) <= 0)
                            {
                                key.SecondaryKey = bracketSource;
                            }
                            else
                            {
                                key.SecondaryKey = (string)ReplaceText(ReplaceText(SettingsLoader.xo, AppStrings.Resources2.byz(24826), key.SecondaryKey), AppStrings.Resources2.byz(24838), bracketSource);
                            }
                        }
                    }
                }

                // When the tertiary value already serves as the name, the tertiary key stays empty
                // and gets its default below.
                if (!useTertiaryAsName)
                {
                    key.TertiaryKey = tertiaryValue;
                }
            }

            // Description, owner and tag are set in both branches, from GeneralField12 to
            // GeneralField14.
            key.Description = (string)TrimText(info.GeneralField12 ?? "");
            key.Owner = (string)TrimText(info.GeneralField13 ?? "");
            key.Tag = (string)TrimText(info.GeneralField14 ?? "");

            // Each value keeps its first limit characters. The primary key is cut with no suffix,
            // while the others get SettingsLoader.TruncationSuffix appended. With a limit of 10, a 15-character
            // value loses its last 5 characters.
            if (truncate)
            {
                int limit = ContactSettings.RetryCount;
                if (TextLength(key.PrimaryKey) > limit)
                {
                    key.PrimaryKey = key.PrimaryKey.Remove(limit, TextLength(key.PrimaryKey) - limit);
                }
                if (TextLength(key.SecondaryKey) > limit)
                {
                    key.SecondaryKey = (string)Concat(key.SecondaryKey.Remove(limit, TextLength(key.SecondaryKey) - limit), SettingsLoader.TruncationSuffix);
                }
                if (TextLength(key.TertiaryKey) > limit)
                {
                    key.TertiaryKey = (string)Concat(key.TertiaryKey.Remove(limit, TextLength(key.TertiaryKey) - limit), SettingsLoader.TruncationSuffix);
                }
                if (TextLength(key.Description) > limit)
                {
                    key.Description = (string)Concat(key.Description.Remove(limit, TextLength(key.Description) - limit), SettingsLoader.TruncationSuffix);
                }
                if (TextLength(key.Owner) > limit)
                {
                    key.Owner = (string)Concat(key.Owner.Remove(limit, TextLength(key.Owner) - limit), SettingsLoader.TruncationSuffix);
                }
                if (TextLength(key.Tag) > limit)
                {
                    key.Tag = (string)Concat(key.Tag.Remove(limit, TextLength(key.Tag) - limit), SettingsLoader.TruncationSuffix);
                }
            }

            // LoadContact passes keepRaw as true, so within this file these replacements apply
            // only for callers that pass false.
            if (!keepRaw)
            {
                key.PrimaryKey = (string)ReplaceText(key.PrimaryKey, AppStrings.Resources2.byz(24874), AppStrings.Resources2.byz(24880));
                key.SecondaryKey = (string)ReplaceText(key.SecondaryKey, AppStrings.Resources2.byz(24886), AppStrings.Resources2.byz(24892));
                key.TertiaryKey = (string)ReplaceText(key.TertiaryKey, AppStrings.Resources2.byz(24898), AppStrings.Resources2.byz(24904));
            }

            // Defaults are applied last, after truncation and replacement, so they are never cut
            // and no key reaches the caller empty.
            if (TextLength(key.PrimaryKey) <= 0)
            {
                key.PrimaryKey = AppStrings.Resources2.byz(24910);
            }
            if (TextLength(key.SecondaryKey) <= 0)
            {
                key.SecondaryKey = AppStrings.Resources2.byz(24916);
            }
            if (TextLength(key.TertiaryKey) <= 0)
            {
                key.TertiaryKey = AppStrings.Resources2.byz(24922);
            }
            return key;
        }

        /// <summary>
        /// Looks up text in Nodes and adds a node for it when it is missing. Index grows by one for
        /// each node passed, so on a match it ends at that node's position if it started at 0.
        /// Without a match it has grown by CountMarkers(Nodes), and the new node keeps that value.
        /// New nodes start with a count of 0. Unlike AddClauseText, the search includes the two
        /// fixed nodes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RegisterText(string text, ref ushort index)
        {
            for (int nodeIndex = 0; nodeIndex < CountMarkers(Nodes); nodeIndex++)
            {
                if (SameText(Nodes[nodeIndex].Text, text))
                {
                    return;
                }
                index++;
            }

            TextItem item = new TextItem(true);
            item.Text = text;
            item.Index = index;
            item.Codes.Add(0);
            Nodes.Add(item);
        }

        /// <summary>
        /// Links the clause to the node holding text and counts the use in Codes[0]. The search
        /// skips the two fixed nodes at positions 0 and 1. A new node starts with a count of 1 and
        /// gets the position where the loop stopped as its Index. The clause records that position
        /// in ShortValues.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AddClauseText(int clauseIndex, string text)
        {
            SortKey clause = Clauses[clauseIndex];
            int nodeIndex;
            for (nodeIndex = 2; nodeIndex < CountMarkers(Nodes); nodeIndex++)
            {
                TextItem node = Nodes[nodeIndex];
                if (SameText(node.Text, text))
                {
                    node.Codes[0]++;
                    clause.ShortValues.Add((ushort)node.Index);
                    return;
                }
            }

            TextItem created = new TextItem(true);
            created.Text = text;
            created.Index = nodeIndex;
            created.Codes.Add(1);
            Nodes.Add(created);
            clause.ShortValues.Add((ushort)nodeIndex);
        }

        /// <summary>
        /// Loads every contact of the store into Clauses in sort order. Nodes starts again with
        /// its two fixed nodes, and each category that the contacts name follows them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void LoadContacts()
        {
            Clauses.Clear();
            Nodes.Clear();
            // These two placeholder nodes keep positions 0 and 1 taken, so category nodes start at
            // 2.
            Nodes.Add(new TextItem(true));
            Nodes.Add(new TextItem(true));
            for (int storeIndex = 0; storeIndex < ItemCount(PhoneStatusWindow.Contacts); storeIndex++)
            {
                // A null slot is reserved so that LoadContact can write at the same index. Before
                // sorting, the clause index equals the store index.
                Clauses.Add(null);
                LoadContact(storeIndex, storeIndex);
            }
            // Priority keeps each clause's store position after sorting changes the list order.
            Clauses.Sort();
        }

        /// <summary>
        /// Reads the store contact at storeIndex into the clause at clauseIndex: its keys through
        /// BuildSortKey, its id and store position, and its category (the tertiary value) counted
        /// into Nodes. Values are cut to ContactSettings.RetryCount when primary flag 256 is on.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LoadContact(int clauseIndex, int storeIndex)
        {
            PhoneStatusWindow.Contact contact = PhoneStatusWindow.Contacts[storeIndex];
            string category;
            // The tertiary value returned here is what is counted as the clause's category.
            Clauses[clauseIndex] = BuildSortKey(ref contact.Info, true, ContactSettings.GetPrimaryFlag256() == ContactSettings.Toggle.On, true, out category);
            Clauses[clauseIndex].Revision = contact.Id;
            Clauses[clauseIndex].Priority = storeIndex;
            if (TextLength(category) > 0)
            {
                AddClauseText(clauseIndex, category);
            }
        }

        /// <summary>
        /// Brings the clause at clauseIndex in line with the store after its contact at storeIndex
        /// was added, changed or removed. A removed clause leaves Clauses and its links go with it
        /// (RemoveEntry). An added or changed one is read again and sorted into place, and the
        /// links follow it there (ShiftEntryIndex). The store positions after an added or removed
        /// contact move with the store, and the old category of the clause is counted out.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateClause(int clauseIndex, int storeIndex, ContactChange change)
        {
            // Before the clause is read again or removed, each node it used is counted down once.
            // An added clause has no counts to take back yet.
            if (change != ContactChange.Added)
            {
                foreach (ushort node in Clauses[clauseIndex].ShortValues)
                {
                    Nodes[node].Codes[0]--;
                }
            }
            // Store positions are shifted to match the store. Removing at 2 turns positions 3 and
            // 4 into 2 and 3. Adding at 2 moves every other position from 2 upward up by one, and
            // the new clause gets 2 from LoadContact.
            for (int index = 0; index < ItemCount(Clauses); index++)
            {
                if (change == ContactChange.Removed && Clauses[index].Priority > storeIndex)
                {
                    Clauses[index].Priority--;
                }
                else if (change == ContactChange.Added && index != clauseIndex && Clauses[index].Priority >= storeIndex)
                {
                    Clauses[index].Priority++;
                }
            }
            // RemoveAt runs before RemoveEntry, and the same clauseIndex is passed to both.
            if (change == ContactChange.Removed)
            {
                Clauses.RemoveAt(clauseIndex);
                RemoveEntry(clauseIndex);
                return;
            }
            // For a changed contact, LoadContact replaces the key object, so its ShortValues are
            // rebuilt from the new category only.
            LoadContact(clauseIndex, storeIndex);
            Clauses.Sort();
            // An added clause moves from the end of the list to its place. Archived links of the
            // clause are checked against the store again.
            ShiftEntryIndex(storeIndex, clauseIndex, true);
        }

        /// <summary>
        /// Builds the second display line for a key and returns "" when there is nothing to show.
        /// Item must be a SortKey, or the cast throws. The tertiary key and the three extra fields
        /// are first cleaned and compared with pattern, to decide which parts of SecondLineTemplate
        /// to drop. The kept parts are then filled from the key's own values through their
        /// templates.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string Render(object item, object pattern)
        {
            SortKey key = (SortKey)item;
            // Pattern and the field copies all have marker text removed, so the comparisons below
            // are made on equal terms.
            pattern = ReplaceText(pattern, AppStrings.Resources2.byz(24928), "");
            string template = SettingsLoader.SecondLineTemplate;
            string tertiary = (string)TrimText(ReplaceText(key.TertiaryKey, AppStrings.Resources2.byz(24934), ""));
            string description = (string)ReplaceText(key.Description, AppStrings.Resources2.byz(24940), "");
            string owner = (string)ReplaceText(key.Owner, AppStrings.Resources2.byz(24946), "");
            string tag = (string)ReplaceText(key.Tag, AppStrings.Resources2.byz(24952), "");
            bool hasTertiary = true;

            // A tertiary value that is empty or equal to pattern is left out of the template, so
            // it is not shown a second time.
            if (TextLength(tertiary) <= 0 || AreEqual(tertiary, pattern))
            {
                hasTertiary = false;
                template = (string)ReplaceText(template, AppStrings.Resources2.byz(24958), "");
            }

            // With no tertiary value and the other three fields all empty, no template is filled
            // and the result is empty.
            if (!hasTertiary && TextLength(description) <= 0 && TextLength(owner) <= 0 && TextLength(tag) <= 0)
            {
                return "";
            }

            // When the tertiary text joined with a field equals pattern, both of that field's
            // markers are removed from the template. With tertiary "Acme" and description "" and
            // pattern "Acme", the description markers are removed.
            string combined = (string)Concat(tertiary, description);
            if (AreEqual(combined, pattern))
            {
                template = (string)ReplaceText(ReplaceText(template, AppStrings.Resources2.byz(24970), ""), AppStrings.Resources2.byz(24982), "");
            }
            combined = (string)Concat(tertiary, owner);
            if (AreEqual(combined, pattern))
            {
                template = (string)ReplaceText(ReplaceText(template, AppStrings.Resources2.byz(24994), ""), AppStrings.Resources2.byz(25006), "");
            }
            combined = (string)Concat(tertiary, tag);
            if (AreEqual(combined, pattern))
            {
                template = (string)ReplaceText(ReplaceText(template, AppStrings.Resources2.byz(25018), ""), AppStrings.Resources2.byz(25030), "");
            }

            // The cleaned copies were needed only for the checks. The fill below uses the key's
            // unchanged values, and an empty value gives an empty fragment.
            tertiary = "";
            description = "";
            owner = "";
            tag = "";
            if (TextLength(key.TertiaryKey) > 0)
            {
                tertiary = (string)ReplaceText(SettingsLoader.TertiaryTemplate, AppStrings.Resources2.byz(25042), key.TertiaryKey);
            }
            if (TextLength(key.Description) > 0)
            {
                description = (string)ReplaceText(SettingsLoader.DescriptionTemplate, AppStrings.Resources2.byz(25050), key.Description);
            }
            if (TextLength(key.Owner) > 0)
            {
                owner = (string)ReplaceText(SettingsLoader.OwnerTemplate, AppStrings.Resources2.byz(25058), key.Owner);
            }
            if (TextLength(key.Tag) > 0)
            {
                tag = (string)ReplaceText(SettingsLoader.TagTemplate, AppStrings.Resources2.byz(25066), key.Tag);
            }

            // Markers that were already removed from the template find nothing to replace, so
            // their fragments drop out.
            return (string)ReplaceText(ReplaceText(ReplaceText(ReplaceText(template, AppStrings.Resources2.byz(25074), tertiary), AppStrings.Resources2.byz(25086), description), AppStrings.Resources2.byz(25098), owner), AppStrings.Resources2.byz(25110), tag);
        }
    }
}
