/*
 * Data row describing a file source by id, name, URL and an entity-types string, each kept in a
 * backing field behind a plain property. The only constructor requires all four values, so the
 * type has no parameterless constructor.
 */
using System;

namespace Pulse.Data
   
{
    public class FileSourceRow
    {
        private Guid _id;
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _url;
        public string Url
        {
            get { return _url; }
            set { _url = value; }
        }


        private String _entityTypes;

        public String EntityTypes
        {
            get { return _entityTypes; }
            set { _entityTypes = value; }
        }

        public FileSourceRow(Guid id, string name, string url, string entityTypes)
        {
            _id = id;
            _name = name;
            _url = url;
            _entityTypes = entityTypes;
        }
    }
}
