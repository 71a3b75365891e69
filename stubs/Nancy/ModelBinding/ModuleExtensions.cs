// Stands in for Nancy.ModelBinding's Bind: builds a model from the request's query string, its
// form body and its JSON body (later sources win), matching property names case-insensitively.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        public static TModel Bind<TModel>(this NancyModule module)
        {
            var request = module.Request;
            var model = (TModel)Activator.CreateInstance(typeof(TModel), true);
            if (request == null)
            {
                return model;
            }
            SetProperties(model, request.QueryValues);
            SetProperties(model, request.FormValues);
            if (request.IsJson)
            {
                var text = request.BodyText;
                if (text.Trim().Length > 0)
                {
                    // Json.NET matches property names case-insensitively when no exact match exists.
                    JsonConvert.PopulateObject(text, model);
                }
            }
            return model;
        }

        private static void SetProperties(object model, DynamicDictionary values)
        {
            foreach (var name in values.Keys)
            {
                var property = model.GetType().GetProperty(name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                var text = (string)values[name];
                if (property.PropertyType == typeof(string))
                {
                    property.SetValue(model, text, null);
                    continue;
                }
                var converter = TypeDescriptor.GetConverter(property.PropertyType);
                if (!converter.CanConvertFrom(typeof(string)))
                {
                    continue;
                }
                try
                {
                    property.SetValue(model, converter.ConvertFromString(null, CultureInfo.InvariantCulture, text), null);
                }
                catch (Exception)
                {
                    // A value that does not convert leaves the property at its default.
                }
            }
        }
    }
}
