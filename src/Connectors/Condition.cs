using System;
using System.IO;
using System.Xml;
using O365Comm.Utilities;

namespace O365Comm.Connectors {
  public class Condition {
    private const string cCondition = "Condition";
    private const string cConjunction = "Conjunction";

    private Query.Conjunctions mConjunction;
    private Predicate mPredicate;

    //--------------------------- GetConjunctionString
    public static string GetConjunctionString(Query.Conjunctions conjunction) {
      if (conjunction == Query.Conjunctions.And || 
          conjunction == Query.Conjunctions.NestedAnd) {
          return "And";
      } else if(conjunction == Query.Conjunctions.Or || 
                conjunction == Query.Conjunctions.NestedOr) {
          return "Or";
      } else {
        return string.Empty;
      }
    }
    //--------------------------- ctor
    public Condition(XmlNode node) { 
      buildUsingXmlNode(node);
    }
    //--------------------------- ctor
    public Condition(Query.Conjunctions conjunction, Predicate predicate) {
      mConjunction = conjunction;
      mPredicate = predicate;
    }
    //--------------------------- Conjunction
    public Query.Conjunctions Conjunction {
      get { return mConjunction; }
    }
    //--------------------------- Predicate
    public Predicate Predicate {
      get { return mPredicate; }
      set { mPredicate = value; }
    }
    //--------------------------- NeedsConjunction
    public bool NeedsConjunction {
      get {
        // Only plain And and Or count; NestedAnd and NestedOr return false here, although
        // CamlConjunction still maps them to "And" or "Or".
        return mConjunction == Query.Conjunctions.And || 
               mConjunction == Query.Conjunctions.Or;
      }
    }
    //--------------------------- CamlConjunction
    /// <summary>
    /// Returns the conjunction formatted for use in a CAML inner query, 
    /// that is "And", "Or" or an empty string
    /// </summary>
    public string CamlConjunction {
      get { return GetConjunctionString(mConjunction); }
    }
    /// <summary>
    /// Returns true if the predicate is a person or group and the predicate's value
    /// is an email address
    /// </summary>
    public bool EmailInPredicate {
      get { 
        // Throws if no predicate has been set.
        return mPredicate.IsPersonOrGroup && Utilities.General.IsEmail (mPredicate.Value);
      }
    }

    //--------------------------- build
    private void buildUsingXmlNode(XmlNode node) { 
      buildUsingXmlAttributeCollection(node.Attributes);
      
      // The predicate is the first element child; Predicate(XmlNode) skips whitespace and
      // comments before it.
      XmlNode predicateNode = node.FirstChild;
      mPredicate = new Predicate(predicateNode);
    }
    //--------------------------- build
    private void buildUsingXmlAttributeCollection(XmlAttributeCollection attributes){
      // Throws if the Conjunction attribute is missing; Enum.Parse is case-sensitive and rejects
      // any name not in Query.Conjunctions, so the text must match what ToXml writes.
      string conjunctionString = attributes[cConjunction].Value;
      mConjunction = (Query.Conjunctions)Enum.Parse(
        typeof(Query.Conjunctions), 
        conjunctionString);
    }    
    //--------------------------- ToXml
    /// <summary>
    /// Transforms the condition into XML taking the form of 
    /// "&lt;Condition Conjunction="And"&gt;&lt;Predicate ... &gt;&lt;/Predicate&gt;&lt;/Condition&gt;"
    /// </summary>
    /// <returns>XML string</returns>
    public string ToXml() {
      StringWriter resultsWriter = new StringWriter();
      XmlTextWriter writer = new XmlTextWriter(resultsWriter);
      
      // No WriteStartDocument call, so the result is a bare fragment with no XML declaration.
      writer.WriteStartElement(cCondition);
      // Writes the enum name so that buildUsingXmlAttributeCollection can parse it back unchanged.
      writer.WriteAttributeString(cConjunction, mConjunction.ToString());
      // The predicate XML is inserted unescaped and unchecked, so it must already be a well-formed
      // element.
      writer.WriteRaw(mPredicate.ToXml());
      writer.WriteEndElement();

      return resultsWriter.ToString();
    }
    //--------------------------- ToInnerCaml
    public string ToInnerCaml(bool useUtcTimeForDateRanges) { 
      return mPredicate.ToCaml(useUtcTimeForDateRanges);
    }   
  }
}
