/*
 * Builds the Python source that prints, as JSON, the faces, edges and vertices of chosen parts of
 * the open model, with counts and a bounding box for each part. Parts come from the geometry, or
 * from the model when the geometry has none. Requested names match in any letter case and keep the
 * order of the request, and names not found go to unmatched_part_names. Faces are listed largest
 * area first, edges longest first and vertices in their own order. Each kind is capped at limit
 * rows per part, and all rows of all parts together at rowBudget.
 */
using System.Globalization;
using System.Text;
using PrePoMax.Rpc;

namespace PrePoMax.Mcp
{
    // The Python that read_topology runs: it prints, as JSON, the faces, edges and vertices of the parts, each kind
    // capped at a limit per part and all rows together at a budget, changing nothing.
    public static class McpTopologyScript
    {
        // Methods                                                                                                                  
        // partNames null reads every part.
        public static string GetSource(string[] partNames, int limit, int rowBudget)
        {
            // The arguments go into the script as literals: a Python list of names or None, then
            // the limit and the budget as invariant-culture integers. Example with limit 5 and
            // budget 8: a part with 10 faces, 10 edges and 4 vertices gets its 5 largest faces,
            // leaving 3. It then gets 3 edges, leaving 0, no vertices, and a note. Every later
            // part gets only its counts and box, with a note that the answer is full.
            StringBuilder names = new StringBuilder();
            // None in the script reads every part and leaves unmatched_part_names empty.
            if (partNames == null) names.Append("None");
            else
            {
                names.Append('[');
                // Each name is quoted by JsonWriter.Quote, and a comma goes before every name but
                // the first, so names A and B give ["A", "B"].
                for (int i = 0; i < partNames.Length; i++) names.Append(i == 0 ? "" : ", ").Append(JsonWriter.Quote(partNames[i]));
                names.Append(']');
            }
            //
            return
                "import json\n" +
                "_wanted = " + names + "\n" +
                "_limit = " + limit.ToString(CultureInfo.InvariantCulture) + "\n" +
                "_budget = " + rowBudget.ToString(CultureInfo.InvariantCulture) + "\n" +
                "def _rows(values):\n" +
                "    return [[float(x) for x in row] for row in values.tolist()] if values is not None else []\n" +
                "def _numbers(values):\n" +
                "    return [float(x) for x in values.tolist()] if values is not None else []\n" +
                "_parts = (list(pmx.model.geometry.parts) or list(pmx.model.parts)) if pmx.model.is_open() else []\n" +
                "_answer = {'parts': [], 'unmatched_part_names': []}\n" +
                "if not pmx.model.is_open():\n" +
                "    _answer['note'] = 'There is no open model, so there are no parts to read.'\n" +
                "if _wanted is not None:\n" +
                "    _lower = {p.name.lower(): p for p in _parts}\n" +
                "    _answer['unmatched_part_names'] = [n for n in _wanted if n.lower() not in _lower]\n" +
                "    _parts = [_lower[n.lower()] for n in _wanted if n.lower() in _lower]\n" +
                "for _part in _parts:\n" +
                "    _faces, _edges, _vertices = _part.get_face_data(), _part.get_edge_data(), _part.get_vertex_data()\n" +
                "    _item = {'name': _part.name, 'face_count': _faces.count, 'edge_count': _edges.count,\n" +
                "             'vertex_count': _vertices.count, 'bounding_box': _part.get_bounding_box()}\n" +
                "    _item['bounding_box'] = [float(x) for x in _item['bounding_box']] if _item['bounding_box'] is not None else None\n" +
                "    if _budget <= 0:\n" +
                "        _item['note'] = 'Not detailed: the answer is full. Ask for this part by name.'\n" +
                "        _answer['parts'].append(_item)\n" +
                "        continue\n" +
                "    _areas, _centroids, _normals = _numbers(_faces.areas), _rows(_faces.centroids), _rows(_faces.normals)\n" +
                "    _order = sorted(range(_faces.count), key=lambda i: -_areas[i])[:min(_limit, _budget)]\n" +
                "    _item['faces'] = [{'id': _faces.ids[i], 'geometry_id': _faces.geometry_ids[i], 'type': _faces.types[i],\n" +
                "                       'area': _areas[i], 'centroid': _centroids[i], 'normal': _normals[i]} for i in _order]\n" +
                "    _budget -= len(_order)\n" +
                "    _lengths, _centroids = _numbers(_edges.lengths), _rows(_edges.centroids)\n" +
                "    _order = sorted(range(_edges.count), key=lambda i: -_lengths[i])[:max(0, min(_limit, _budget))]\n" +
                "    _item['edges'] = [{'id': _edges.ids[i], 'geometry_id': _edges.geometry_ids[i], 'type': _edges.types[i],\n" +
                "                       'length': _lengths[i], 'centroid': _centroids[i]} for i in _order]\n" +
                "    _budget -= len(_order)\n" +
                "    _coordinates = _rows(_vertices.coordinates)\n" +
                "    _order = list(range(_vertices.count))[:max(0, min(_limit, _budget))]\n" +
                "    _item['vertices'] = [{'node_id': _vertices.node_ids[i], 'geometry_id': _vertices.geometry_ids[i],\n" +
                "                          'coordinates': _coordinates[i]} for i in _order]\n" +
                "    _budget -= len(_order)\n" +
                "    if len(_item['faces']) < _faces.count or len(_item['edges']) < _edges.count or len(_item['vertices']) < _vertices.count:\n" +
                "        _item['note'] = 'Not every row is listed: read the rest with get_face_data, get_edge_data and get_vertex_data of this part.'\n" +
                "    _answer['parts'].append(_item)\n" +
                "print(json.dumps(_answer, indent=1))\n";
        }
    }
}
