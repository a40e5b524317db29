// Stand-in for the estimate program (not the real product). The add-in starts it in two ways.
// With the path of its request and the path for the answer, it answers every requested element:
// for each material the element names, directly or as the material of one of its layers, one norm
// for work with that material, whose quantity formula is the material volume the request states,
// or 1 when it states none. The element's parameters and colours go back as they came, so the
// add-in keeps the user parameters and the estimate number; elements without a material get no
// norms, so the add-in reports them as not found. The norm base and its dates are the request's;
// a request without a base gets this program's default one. With /export:<format> and the path of
// an export, it reports what the export holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

static class Program
{
    const string DefaultNormBase = "ГЭСН-2020";

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: bsm <request.xml> <answer.xml> | bsm /export:<format> <export.xml>");
            return 2;
        }
        if (args[0].StartsWith("/export:"))
            return ReportExport(args[0].Substring("/export:".Length), args[1]);

        var request = new XmlDocument();
        request.Load(args[0]);
        XmlElement requestRoot = request.DocumentElement;

        var answer = new XmlDocument();
        XmlElement root = answer.CreateElement("Document");
        answer.AppendChild(root);
        root.SetAttribute("Id", requestRoot.GetAttribute("Id"));
        root.SetAttribute("FileName", requestRoot.GetAttribute("FileName"));
        root.SetAttribute("Status", "Out");
        string normBase = requestRoot.GetAttribute("NormBase");
        root.SetAttribute("NormBase", normBase == string.Empty ? DefaultNormBase : normBase);
        root.SetAttribute("BaseDate", requestRoot.GetAttribute("BaseDate"));
        root.SetAttribute("PriceDate", requestRoot.GetAttribute("PriceDate"));
        XmlElement elements = answer.CreateElement("Elements");
        root.AppendChild(elements);

        int answered = 0;
        XmlElement[] requested = request.SelectNodes("/Document/Elements/Element").OfType<XmlElement>().ToArray();
        foreach (XmlElement element in requested)
        {
            XmlElement answerElement = answer.CreateElement("Element");
            answerElement.SetAttribute("Id", element.GetAttribute("Id"));
            if (element.HasAttribute("Colors"))
                answerElement.SetAttribute("Colors", element.GetAttribute("Colors"));
            if (element.SelectSingleNode("Parameters") is XmlNode parameters)
                answerElement.AppendChild(answer.ImportNode(parameters, true));
            elements.AppendChild(answerElement);

            List<(string Name, string LayerId)> materials = Materials(element);
            if (materials.Count == 0)
                continue;

            XmlElement norms = answer.CreateElement("Norms");
            int number = 1;
            foreach (var material in materials)
            {
                XmlElement volume = element.SelectNodes("Parameters/Parameter").OfType<XmlElement>()
                    .FirstOrDefault(p => p.GetAttribute("Name") == material.Name + ".Объем_материала");
                string formula = volume == null ? "1" : volume.GetAttribute("Value").Replace(',', '.');

                XmlElement norm = answer.CreateElement("Norm");
                norm.SetAttribute("Number", (number++).ToString(CultureInfo.InvariantCulture));
                if (material.LayerId != null)
                    norm.SetAttribute("LayerId", material.LayerId);
                norm.SetAttribute("Code", "Р-" + Math.Abs(StableHash(material.Name) % 100000).ToString("00000", CultureInfo.InvariantCulture));
                norm.SetAttribute("Name", "Работы с материалом " + material.Name);
                norm.SetAttribute("NormType", "ГЭСН");
                norm.SetAttribute("Unit", "м3");
                norm.SetAttribute("Formula", formula);
                norm.SetAttribute("FormulaNrm", formula);
                norms.AppendChild(norm);
            }
            answerElement.AppendChild(norms);
            answered++;
        }

        answer.Save(args[1]);
        Console.WriteLine($"bsm: {answered} of {requested.Length} elements answered");
        return 0;
    }

    /// <summary>
    /// The element's distinct materials: those its material parameters name, with no layer, and
    /// those of the layers of its structure, with the layer's id.
    /// </summary>
    static List<(string Name, string LayerId)> Materials(XmlElement element)
    {
        var materials = element.SelectNodes("Parameters/Parameter[@Type='Material']").OfType<XmlElement>()
            .Select(p => (p.GetAttribute("Value"), (string)null))
            .Concat(element.SelectNodes("Parameters/Parameter//Layer[@MaterialName]").OfType<XmlElement>()
                .Select(l => (l.GetAttribute("MaterialName"), l.GetAttribute("LayerId"))));
        return materials.Where(m => m.Item1 != string.Empty).GroupBy(m => m.Item1).Select(g => g.First()).ToList();
    }

    /// <summary>Reports the elements, norms and estimate numbers an export holds.</summary>
    static int ReportExport(string format, string path)
    {
        var export = new XmlDocument();
        export.Load(path);
        XmlNodeList elements = export.SelectNodes("/Document/Elements/Element");
        int norms = export.SelectNodes("/Document/Elements/Element/Norms/Norm").Count;
        IEnumerable<string> estimateNos = export.SelectNodes("/Document/Elements/Element/Parameters/Parameter[@Name='Смета №']")
            .OfType<XmlElement>().Select(p => p.GetAttribute("Value")).Distinct();
        Console.WriteLine($"bsm: export in {format} format of {export.DocumentElement.GetAttribute("FileName")}: " +
            $"{elements.Count} elements, {norms} norms, estimate No [{string.Join(", ", estimateNos)}], " +
            $"norm base {export.DocumentElement.GetAttribute("NormBase")}");
        return 0;
    }

    /// <summary>The same code for the same material in every run.</summary>
    static int StableHash(string text) => text.Aggregate(17, (h, c) => unchecked(h * 31 + c));
}
