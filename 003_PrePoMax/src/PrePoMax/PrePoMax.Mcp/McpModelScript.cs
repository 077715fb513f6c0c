/*
 * Builds the Python source that reads the open model through pmx and prints it as one indented
 * JSON object. The object holds the model's properties, its geometry and model parts, the item
 * names of each collection, the parameters, each step with its own collections, and the jobs.
 * Reads are wrapped so that a property which fails shows up as text instead of ending the script.
 */
namespace PrePoMax.Mcp
{
    // The Python that read_model runs: it prints a JSON snapshot of the open model, read through pmx and changing nothing.
    public static class McpModelScript
    {
        // Methods                                                                                                                  
        public static string GetSource()
        {
            // _value turns a failing read into "unavailable" plus the first line of the error, and
            // any value that is not a scalar into its string, so values reach json.dumps as
            // scalars or text. _collections takes every public, non-callable attribute that has
            // get_names, and leaves parts and steps to their own entries. is_meshed means
            // element_count above zero. Each lambda runs at once inside _value, so it reads the
            // item of its own loop turn. Jobs are listed even when no model is open.
            return
                "import json\n" +
                "def _value(read):\n" +
                "    try:\n" +
                "        value = read()\n" +
                "    except Exception as error:\n" +
                "        return 'unavailable: ' + str(error).splitlines()[0] if str(error) else 'unavailable'\n" +
                "    if isinstance(value, (bool, int, float, str)) or value is None:\n" +
                "        return value\n" +
                "    return str(value)\n" +
                "def _collections(owner):\n" +
                "    names = {}\n" +
                "    for attribute in dir(owner):\n" +
                "        if attribute.startswith('_') or attribute in ('parts', 'steps'):\n" +
                "            continue\n" +
                "        try:\n" +
                "            collection = getattr(owner, attribute)\n" +
                "        except Exception:\n" +
                "            continue\n" +
                "        if not callable(collection) and hasattr(collection, 'get_names'):\n" +
                "            try:\n" +
                "                names[attribute] = list(collection.get_names())\n" +
                "            except Exception:\n" +
                "                pass\n" +
                "    return names\n" +
                "def _parts(parts):\n" +
                "    return [{'name': p.name, 'part_type': _value(lambda: p.part_type),\n" +
                "             'is_meshed': _value(lambda: p.element_count > 0),\n" +
                "             'node_count': _value(lambda: p.node_count), 'element_count': _value(lambda: p.element_count)}\n" +
                "            for p in parts]\n" +
                "_model = pmx.model\n" +
                "_snapshot = {'is_open': _model.is_open()}\n" +
                "if _model.is_open():\n" +
                "    _properties = _model.properties\n" +
                "    _snapshot['properties'] = {name: _value(lambda: getattr(_properties, name))\n" +
                "                               for name in ('name', 'model_space', 'unit_system', 'model_type')}\n" +
                "    _snapshot['geometry_parts'] = _parts(_model.geometry.parts)\n" +
                "    _snapshot['model_parts'] = _parts(_model.parts)\n" +
                "    _snapshot['collections'] = _collections(_model)\n" +
                "    _snapshot['parameters'] = [{'name': p.name, 'equation': _value(lambda: p.equation),\n" +
                "                                'value': _value(lambda: p.value), 'description': _value(lambda: p.description)}\n" +
                "                               for p in _model.parameters]\n" +
                "    _snapshot['steps'] = [dict(name=s.name, **_collections(s)) for s in _model.steps]\n" +
                "_snapshot['jobs'] = [{'name': j.name, 'status': _value(lambda: j.status),\n" +
                "                      'is_up_to_date': _value(lambda: j.is_up_to_date)} for j in pmx.jobs]\n" +
                "print(json.dumps(_snapshot, indent=1))\n";
        }
    }
}
