using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public static class ValidadorXml
    {
        //valida doc com o esquema arquivoXsd da pasta do programa; erros vao para o log e para a excecao
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            doc.Schemas = esquemas;

            List<string> erros = new List<string>();
            doc.Validate(delegate (object sender, ValidationEventArgs e)
            {
                Log.WriteLine("ERRO validacao " + arquivoXsd + ": " + e.Message);
                erros.Add(e.Message);
            });
            if (erros.Count > 0)
            {
                throw new XmlSchemaValidationException("XML invalido (" + arquivoXsd + "): " + string.Join(" | ", erros));
            }
        }
    }
}
