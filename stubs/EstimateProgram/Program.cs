// Stand-in for the estimate program (not the real product). The add-in starts it with the path
// of its request and the path for the answer. For every requested element that has a material,
// the answer gives one norm for work with that material: its quantity formula is the material
// volume the request states, or 1 when it states none. Elements without a material get no
// norms, so the add-in reports them as not found.
using System;
using System.Globalization;
using System.Linq;
using System.Xml;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: bsm <request.xml> <answer.xml>");
            return 2;
        }

        var request = new XmlDocument();
        request.Load(args[0]);
        XmlElement requestRoot = request.DocumentElement;

        var answer = new XmlDocument();
        XmlElement root = answer.CreateElement("Document");
        answer.AppendChild(root);
        root.SetAttribute("Id", requestRoot.GetAttribute("Id"));
        root.SetAttribute("FileName", requestRoot.GetAttribute("FileName"));
        root.SetAttribute("Status", "Out");
        root.SetAttribute("NormBase", "ГЭСН-2020");
        XmlElement elements = answer.CreateElement("Elements");
        root.AppendChild(elements);

        int answered = 0;
        foreach (XmlElement element in request.SelectNodes("/Document/Elements/Element").OfType<XmlElement>())
        {
            XmlElement material = element.SelectNodes("Parameters/Parameter").OfType<XmlElement>()
                .FirstOrDefault(p => p.GetAttribute("Type") == "Material" && p.GetAttribute("Value") != string.Empty);
            if (material == null)
                continue;

            string materialName = material.GetAttribute("Value");
            XmlElement volume = element.SelectNodes("Parameters/Parameter").OfType<XmlElement>()
                .FirstOrDefault(p => p.GetAttribute("Name") == materialName + ".Объем_материала");
            string formula = volume == null ? "1" : volume.GetAttribute("Value").Replace(',', '.');

            XmlElement answerElement = answer.CreateElement("Element");
            answerElement.SetAttribute("Id", element.GetAttribute("Id"));
            XmlElement norms = answer.CreateElement("Norms");
            XmlElement norm = answer.CreateElement("Norm");
            norm.SetAttribute("Number", "1");
            norm.SetAttribute("Code", "Р-" + Math.Abs(StableHash(materialName) % 100000).ToString("00000", CultureInfo.InvariantCulture));
            norm.SetAttribute("Name", "Работы с материалом " + materialName);
            norm.SetAttribute("NormType", "ГЭСН");
            norm.SetAttribute("Unit", "м3");
            norm.SetAttribute("Formula", formula);
            norm.SetAttribute("FormulaNrm", formula);
            norms.AppendChild(norm);
            answerElement.AppendChild(norms);
            elements.AppendChild(answerElement);
            answered++;
        }

        answer.Save(args[1]);
        Console.WriteLine($"bsm: {answered} of {request.SelectNodes("/Document/Elements/Element").Count} elements answered");
        return 0;
    }

    /// <summary>The same code for the same material in every run.</summary>
    static int StableHash(string text) => text.Aggregate(17, (h, c) => unchecked(h * 31 + c));
}
