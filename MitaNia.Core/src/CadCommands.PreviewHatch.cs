/*
 * Tracks an interactive hatch session made of picked seed points, selected boundary entities and
 * drawn rings. Each change is logged in _history as a kind and count for Undo, and each change
 * bumps _version. Regions, Preview and Hover cache results under keys built from _version, the
 * editor's DocumentRevision and the hatch settings, so any session change or document edit forces
 * recomputation. Areas merges the three boundary sources into HatchAreas, which BuildHatches turns
 * into hatches for the live preview or for insertion by Commit.
 */
using System.Diagnostics;

namespace MitaNia.Core;

public static partial class CadCommands
{
    private sealed partial class HatchSession
    {
        /// <summary>
        /// Regions enclosing Seeds, cached while the key matches. missed gets the indexes of seeds
        /// that found no region, and it stays empty on a cache hit or with no seeds.
        /// </summary>
        List<CadRegion> Regions(
            HatchSettings s,
            out List<int> missed
        )
        {
            missed = [];

            if (Seeds.Count == 0)
            {
                return [];
            }

            var key =
                $"{_version}|{_context.Editor.DocumentRevision}|" +
                $"{s.Style}|{s.GapTolerance}";

            if (_regions != null &&
                key == _regionsKey)
            {
                return _regions;
            }

            _regions = CadRegions.FindMany(
                Candidates,
                Seeds,
                s.Style,
                s.GapTolerance,
                out missed
            );
            _regionsKey = key;

            return _regions;
        }

        /// <summary>
        /// One area per seed-found region (outer loop, then islands, with the seed points that hit
        /// it), then the areas from selected and pending entities, then one per drawn ring.
        /// </summary>
        public List<HatchArea> Areas(
            HatchSettings s,
            IReadOnlyList<CadEntity>? pending = null)
        {
            var areas = new List<HatchArea>();
            foreach (var region in
                     Regions(s, out _))
            {
                areas.Add(
                    new HatchArea(
                        [region.Outer, ..region.Islands],
                        [.. region.Sources],
                        [
                            .. region.Picks.Select(
                                i => Seeds[i])
                        ]
                    )
                );
            }

            // Pending entities follow Selected without duplicates, for this call only; nothing is
            // stored.
            var extra =
                pending?.Count > 0
                    ? Selected.Concat(
                            pending.Where(e =>
                                !Selected.Contains(e))
                        )
                        .ToList()
                    : Selected;
            if (extra.Count > 0)
            {
                areas.AddRange(
                    SelectionAreas(extra, s.Style)
                );
            }

            // A drawn ring's only boundary object is its polyline, or none when that is null, and
            // it has no seeds.
            foreach (var (ring, polyline) in Drawn)
            {
                areas.Add(
                    new HatchArea(
                        [ring],
                        polyline is null
                            ? []
                            : [polyline],
                        []
                    )
                );
            }

            return areas;
        }

        /// <summary>
        /// Returns true unchanged if the point is already inside a region. Returns false, leaving
        /// state untouched, if the trial search finds no region for it.
        /// </summary>
        public bool Pick(
            CadPoint point,
            HatchSettings s
        )
        {
            var regions = Regions(
                s,
                out var missed
            );
            if (regions.Any(region =>
                    Filled(region, point)))
            {
                return true;
            }

            // The trial point's index is Seeds.Count, which is what next is checked against.
            regions = CadRegions.FindMany(
                Candidates,
                [.. Seeds, point],
                s.Style,
                s.GapTolerance,
                out var next,
                null
            );
            if (next.Contains(Seeds.Count))
            {
                return false;
            }

            Seeds.Add(point);
            _history.Add(('P', 1));
            _version++;
            // The trial result becomes the cache, keyed to the new version, so the next Regions
            // call reuses it instead of searching again.
            _regions = regions;
            _regionsKey =
                $"{_version}|{_context.Editor.DocumentRevision}|" +
                $"{s.Style}|{s.GapTolerance}";

            return true;
        }

        public void Select(
            IEnumerable<CadEntity> objects
        )
        {
            // An empty batch leaves no history entry. The recorded count lets Undo remove exactly
            // this batch.
            var added = objects
                .Where(e =>
                    !Selected.Contains(e))
                .ToList();
            if (added.Count == 0)
            {
                return;
            }

            Selected.AddRange(added);
            _history.Add(('S', added.Count));
            _version++;
        }

        public void Draw(
            List<CadPoint> ring,
            CadEntity polyline
        )
        {
            Drawn.Add((ring, polyline));
            _history.Add(('D', 1));
            _version++;
        }

        /// <summary>
        /// Removes the tail matching the newest entry: one seed, a whole select batch, or the last
        /// ring. This relies on each list growing only at its end, in history order.
        /// </summary>
        public bool Undo()
        {
            if (_history.Count == 0)
            {
                return false;
            }

            var (kind, count) = _history[^1];
            _history.RemoveAt(_history.Count - 1);
            if (kind == 'P')
            {
                Seeds.RemoveAt(Seeds.Count - 1);
            }
            else if (kind == 'S')
            {
                Selected.RemoveRange(
                    Selected.Count - count,
                    count
                );
            }
            else
            {
                Drawn.RemoveAt(Drawn.Count - 1);
            }

            _version++;

            return true;
        }

        public int RemoveBoundaries(
            IReadOnlyCollection<CadEntity> objects
        )
        {
            // Entities are matched by Id. The result sums removals from BoundarySet and Selected,
            // so an entity in both counts twice.
            var ids =
                objects.Select(e => e.Id)
                    .ToHashSet();
            BoundarySet ??=
                Candidates.Select(e => e.Id)
                    .ToHashSet();
            // Each select batch shrinks by its removed entities so Undo still drops only that batch.
            var pos = 0;
            // Must run before RemoveAll, because pos walks the pre-removal Selected. For example,
            // batches (S,3),(S,2) with one removed entity in the second become (S,3),(S,1).
            for (var i = 0; i < _history.Count; i++)
            {
                var (k, c) = _history[i];
                if (k != 'S')
                {
                    continue;
                }

                var gone = Selected.Skip(pos).Take(c)
                    .Count(e => ids.Contains(e.Id));
                pos += c;
                _history[i] = (k, c - gone);
            }

            var removed =
                BoundarySet.RemoveWhere(ids.Contains) +
                Selected.RemoveAll(e =>
                    ids.Contains(e.Id));
            if (removed > 0)
            {
                _version++;
            }

            return removed;
        }

        public void Touch()
        {
            _version++;
        }

        /// <summary>
        /// A point is filled when it is inside the outer loop and inside an even number of islands,
        /// so a point in an island within an island counts.
        /// </summary>
        static bool Filled(
            CadRegion region,
            CadPoint point)
        {
            return
                CadRegions.Inside(
                    point,
                    region.Outer
                ) &&
                region.Islands.Count(island =>
                    CadRegions.Inside(
                        point,
                        island
                    )) % 2 == 0;
        }

        /// <summary>
        /// In select mode, the current-space entities whose Ids are in the editor's live selection;
        /// otherwise, or with nothing selected, an empty list.
        /// </summary>
        List<CadEntity> Pending()
        {
            return !SelectMode ||
                   _context.Editor.Selection.Count == 0
                ? []
                : [.. _context.Space.Where(e =>
                    _context.Editor.Selection.Contains(
                        e.Id
                    ))];
        }

        public IEnumerable<CadEntity> Preview(
            CadPoint cursor
        )
        {
            var s = CurrentHatch(_context);
            var pending = Pending();
            // The key also covers layer, CECOLOR and the pending set. XOR of Id hashes ignores
            // order, so the same entities in any order keep the key.
            var key =
                $"{s.Key}|{_version}|" +
                $"{_context.Editor.DocumentRevision}|" +
                $"{_context.Document.CurrentLayer}|" +
                $"{_context.Variables.Get("CECOLOR")}|" +
                $"{pending.Count}|" +
                $"{pending.Aggregate(
				0,
				(h, e) =>
					h ^ e.Id.GetHashCode()
			)}";
            if (key != _previewKey)
            {
                _previewKey = key;
                // Hatches failing validation are left out of the preview rather than failing it.
                // The copy below keeps the hover hatch out of the cache.
                _preview = [.. BuildHatches(
						  _context,
						  Areas(s, pending),
						  s
					  )
					  .Where(h => CadValidation
						  .TryValidateEntity(
							  h,
							  out _
						  ))];
            }

            var preview = new List<CadEntity>(
                _preview!
            );
            // Hover needs pick mode, the HPQUICKPREVIEW flag, and hover not switched off by an
            // earlier slow search.
            if (!SelectMode &&
                !_hoverOff &&
                _context.Variables.GetFlag(
                    "HPQUICKPREVIEW"
                ))
            {
                var hover = Hover(cursor, s);
                if (hover != null)
                {
                    preview.Add(hover);
                }
            }

            return preview;
        }

        CadEntity? Hover(
            CadPoint cursor,
            HatchSettings s)
        {
            // Returns null over an already picked region, whose hatch is already in the preview.
            if (Regions(s, out _).Any(region =>
                    Filled(region, cursor)))
            {
                return null;
            }

            var revision = _context.Editor.DocumentRevision;
            // The hover region is reused while the revision holds and the cursor stays inside it.
            if (_hover is null ||
                _hoverRevision != revision ||
                !Filled(_hover, cursor))
            {
                var now = Stopwatch.GetTimestamp();
                // After a search slower than 30 ms, another is skipped until 200 ms have passed
                // since the last attempt.
                if (_hoverCost > 30 &&
                    Stopwatch.GetElapsedTime(
                        _hoverAttempt,
                        now
                    ).TotalMilliseconds < 200)
                {
                    return null;
                }

                _hoverAttempt = now;
                _hover = CadRegions.Find(
                    Candidates,
                    cursor,
                    s.Style,
                    s.GapTolerance
                );
                _hoverCost =
                    Stopwatch.GetElapsedTime(now)
                        .TotalMilliseconds;
                _hoverRevision = revision;
                _hoverKey = "";
                _hoverHatch = null;
                // HPQUICKPREVTIMEOUT is in seconds, so 2 gives a 2000 ms limit. One slower search
                // sets _hoverOff, which stops Preview from calling Hover.
                if (_hoverCost >
                    _context.Variables.GetInt("HPQUICKPREVTIMEOUT") * 1000d)
                {
                    _hoverOff = true;
                }

                if (_hover is null)
                {
                    return null;
                }
            }

            // Rebuilt when the settings key changes or a new search cleared _hoverKey. The hatch
            // is kept only if exactly one results and it validates.
            if (_hoverKey != s.Key)
            {
                _hoverKey = s.Key;
                var list = BuildHatches(
                    _context,
                    new List<HatchArea>
                    {
						  new(
							  [_hover.Outer, ..
								  _hover.Islands
							  ],
							  [.. _hover.Sources],
							  [cursor]
						  ),
                    },
                    s
                );
                _hoverHatch =
                    list.Count == 1 &&
                    CadValidation
                        .TryValidateEntity(
                            list[0],
                            out _
                        )
                        ? list[0]
                        : null;
            }

            return _hoverHatch;
        }

        /// <summary>
        /// Commits Areas without pending entities. Returns false if no area is found, a hatch fails
        /// validation, or adding retained boundaries adds none.
        /// </summary>
        public bool Commit(HatchSettings s)
        {
            var areas = Areas(s);
            if (areas.Count == 0)
            {
                if (!IsEmpty)
                {
                    _context
                        .Message(
                            "Valid hatch boundary not found.");
                }

                return false;
            }

            var boundaries = new List<CadEntity>();
            // Each seed-found area gets closed polylines for its loops, styled with current
            // properties, and these replace its Objects so the hatch refers to them. Selection and
            // ring areas have no seeds and are skipped.
            if (s.Retain)
            {
                for (var i = 0; i < areas.Count; i++)
                {
                    if (areas[i].Seeds.Count == 0)
                    {
                        continue;
                    }

                    var objects =
                        areas[i]
                            .Loops.Select(
                                loop =>
								new CadEntity
								{
									Kind = EntityKind.Polyline,
									Closed = true,
									Points = [.. loop,],
								}
                            )
                            .ToList();
                    foreach (var entity in objects)
                    {
                        _context.Editor
                            .ApplyCurrentProperties(
                                entity
                            );
                    }

                    boundaries.AddRange(objects);
                    areas[i] =
                        areas[i] with
                        {
                            Objects = objects,
                        };
                }
            }

            var hatches = BuildHatches(
                _context,
                areas,
                s
            );
            // All hatches are validated before anything is added, so a failure changes nothing and
            // reports the first message.
            foreach (var entity in hatches)
            {
                if (!CadValidation
                        .TryValidateEntity(
                            entity,
                            out var message
                        ))
                {
                    _context.Message(message);
                    return false;
                }
            }

            // Boundaries are added first, so their positions in the space count toward first and
            // last below.
            if (boundaries.Count > 0 &&
                _context.AddRange(
                    boundaries,
                    false
                ) == 0)
            {
                return false;
            }

            var selected =
                areas.SelectMany(
                         area =>
                             area.Objects)
                     .ToHashSet();
            var space = _context.Space;
            var first = -1;
            var last = -1;
            for (var i = 0; i < space.Count; i++)
            {
                if (!selected.Contains(space[i]))
                {
                    continue;
                }

                if (first < 0)
                {
                    first = i;
                }

                last = i;
            }

            // first and last are the lowest and highest space indexes of any boundary object. With
            // boundaries at 5 and 9, DrawOrder 1 inserts at 0, 3 at 5 and 4 at 10. Any other
            // value, or 3 or 4 with no boundary in the space, appends.
            var insertAt = s.DrawOrder switch
            {
                1 => 0,
                3 when first >= 0 => first,
                4 when last >= 0 => last + 1,
                _ => space.Count,
            };
            return _context.Insert(insertAt, hatches);
        }
    }
}
