/*
 * Hands out one random Guid per Revit Document, creating it on first request and returning the
 * same value for that document afterwards from this generator's map.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenteVel.RevitPlugin
{
  internal class DocumentGuidGenerator
  {
    private Dictionary<Document, Guid> m_DocumentGuids = new Dictionary<Document, Guid>();

    public Guid GetOrCreateGuid(Document document)
    {
      Guid guid;
      // Entries are never removed, so a document keeps its Guid for as long as this generator
      // lives.
      if (!m_DocumentGuids.TryGetValue(document, out guid))
      {
        guid = Guid.NewGuid();
        m_DocumentGuids[document] = guid;
      }
      return guid;
    }
  }
}
