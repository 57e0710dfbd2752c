// Part of the plain stand-in for Revit's API (Revit is the host program and is not rebuilt here).
// Element collection and filtering over a Document's in-memory elements, in id order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document document;
        readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { this.document = document ?? throw new ArgumentNullException(nameof(document)); }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            filters.Add(filter.PassesFilter);
            return this;
        }
        public FilteredElementCollector WhereElementIsElementType() { filters.Add(e => e is ElementType); return this; }
        public FilteredElementCollector OfClass(Type type) { filters.Add(type.IsInstanceOfType); return this; }
        public IList<Element> ToElements() => this.ToList();

        public IEnumerator<Element> GetEnumerator()
        {
            // As in Revit, a collector must be narrowed by at least one filter before it is read.
            if (filters.Count == 0) throw new InvalidOperationException("The collector does not have a filter applied.");
            return document.Elements.Where(e => filters.All(f => f(e))).ToList().GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter { public abstract bool PassesFilter(Element element); }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId categoryId;
        public ElementCategoryFilter(BuiltInCategory category) { categoryId = new ElementId((int)category); }
        public override bool PassesFilter(Element element) => element.Category != null && element.Category.Id == categoryId;
    }

    public class ElementParameterFilter : ElementFilter
    {
        readonly FilterRule rule;
        public ElementParameterFilter(FilterRule rule) { this.rule = rule; }
        public override bool PassesFilter(Element element) => rule.Passes(element);
    }

    public class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }
        public ElementId Parameter { get; }

        // The element's own parameter with this id; for an instance without it, its type's.
        internal Parameter Find(Element e)
        {
            var p = e.AllParameters().FirstOrDefault(x => x.Id == Parameter);
            if (p == null && e is FamilyInstance fi) p = fi.Symbol.AllParameters().FirstOrDefault(x => x.Id == Parameter);
            return p;
        }
    }

    public abstract class FilterStringRuleEvaluator { internal abstract bool Evaluate(string value, string ruleString); }

    public class FilterStringContains : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string ruleString) => value.IndexOf(ruleString, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public abstract class FilterRule { internal abstract bool Passes(Element e); }

    public class FilterStringRule : FilterRule
    {
        readonly ParameterValueProvider provider;
        readonly FilterStringRuleEvaluator evaluator;
        readonly string rule;
        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString)
        {
            provider = valueProvider; this.evaluator = evaluator; rule = ruleString;
        }

        internal override bool Passes(Element e)
        {
            var p = provider.Find(e);
            // An element without the parameter, or with no string in it, does not pass.
            return p != null && p.StorageType == StorageType.String && p.HasValue && evaluator.Evaluate(p.AsString(), rule);
        }
    }
}
