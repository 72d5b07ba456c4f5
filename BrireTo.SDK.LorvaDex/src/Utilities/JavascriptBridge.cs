using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public abstract class JavascriptBridgeBase : IDisposable
    {
        private readonly Dictionary<string, object> _targets = new Dictionary<string, object>();
        private readonly Dictionary<object, string> _targetsToName = new Dictionary<object, string>();
        private readonly Dictionary<string, List<string>> _propFilter = new Dictionary<string, List<string>>();
        public string Script { get; private set; } = "";

        private bool _propSetterAdded;

        protected abstract Task EvaluateScript(string script);

        public bool ShowDebug { get; set; }

        private int _scriptsInProgress = 0;

        public string GetScriptWithChecking()
        {
            return "function injectMe() {" +
                    "if (typeof(ko) != 'undefined'){" +
                   Script +
                   "}" +
                   "else " +
                   "{setTimeout(injectMe,200);}}injectMe();";
        }

        public async Task<object> Invoke(JObject json)
        {
            object returnVal = null;
            string key = json["__key"].ToString() ?? string.Empty;
            string target = json["__target"].ToString() ?? string.Empty;
            Type type;

            switch (key)
            {
                case "_SetPropFilter":
                    if (_propFilter.ContainsKey(target) && _targets.TryGetValue(target, out var model1))
                    {
                        _propFilter[target].Clear();

                        foreach (var filter in (JArray)json["__filters"])
                        {
                            var filterName = filter.ToString();
                            _propFilter[target].Add(filterName);

                            ViewModel_PropertyChanged(model1, new PropertyChangedEventArgs(filterName));
                        }
                    }

                    break;
                default:
                    if (key.StartsWith("set_"))
                    {
                        var propname = key.Substring(4);
                        type = _targets[target].GetType();
                        var prop = type.GetProperty(propname);

                        if (prop != null)
                        {
                            var val = GetValueFromTypeName(json, "__value", prop.PropertyType.Name);
                            prop.SetValue(_targets[target], val);
                        }

                        break;
                    }

                    try
                    {
                        type = _targets[target].GetType();
                        var parameters = new List<object>();

                        foreach (var p in type.GetMethod(key).GetParameters())
                        {
                            var pType = p.ParameterType;
                            var parameter = GetValueFromTypeName(json, p.Name, pType.Name);
                            parameters.Add(parameter);
                        }

                        const BindingFlags flags = BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance;
                        returnVal = type.InvokeMember(key, flags, null, _targets[target], parameters.ToArray());
                    }
                    catch (Exception e)
                    {
                        var result = e.ToFullExceptionString();
                        returnVal = new JObject()
                        {
                            {"Result", "Failure"},
                            {"Message", result}
                        };
                    }

                    break;
            }

            if (returnVal is Task task)
            {
                Type taskType = task.GetType();
                if (taskType == typeof(Task))
                {
                    returnVal = null;
                }
                else
                {
                    await task;
                    returnVal = taskType.GetProperty("Result", BindingFlags.Public | BindingFlags.Instance)?.GetValue(task) ?? null;
                }
            }

            return returnVal;
        }

        public void AddToInjectScript(string script)
        {
            Script += script;
        }

        private static object GetValueFromTypeName(JObject json, string name, string typeName)
        {
            object val = null;

            switch (typeName)
            {
                case "Int32":
                    val = (int) json[name];
                    break;
                case "Single":
                    val = (float) json[name];
                    break;
                case "Double":
                    val = (double) json[name];
                    break;
                case "Boolean":
                    var b = bool.TryParse(json[name].ToString(), out var bVal);
                    if (!b)
                    {
                        var i = int.TryParse(json[name].ToString(), out var iVal);
                        bVal = i && iVal > 0;
                    }
                    val = bVal;
                    break;
                case "JObject":
                    val = (JObject) json[name];
                    break;
                case "JArray":
                    val = (JArray) json[name];
                    break;
                case "String":
                case "string":
                    val = (string) json[name];
                    break;
                default:
                    break;
            }

            return val;
        }

        public void InjectObjectIntoJavascript(string name, object target, bool isMobile = false)
        {
            _targets.Add(name, target);
            _targetsToName.Add(target, name);
            var type = target.GetType();
            var script = $"if (window.{name} === undefined) {{ window.{name} = {{";

            try
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where((m) => {
                        return !m.IsSpecialName;
                    })
                    .OrderBy(p => p.Name))
                {
                    var jsonAttribute = method.GetCustomAttribute(typeof(JsonIgnoreAttribute));

                    if (null != jsonAttribute) continue;

                    var parameters = method.GetParameters();
                    var names = string.Join(",", parameters.Select(p => p.Name));
                    var names2 = string.Empty;
                    foreach (var parameter in parameters)
                    {
                        names2 += $"{parameter.Name}:{parameter.Name},";
                    }

                    if (isMobile)
                    {
                        script +=
                            $"{method.Name}:function({names}){{return invokeCSharp({{__key:\"{method.Name}\", __target:\"{name}\", {names2}}})}},\n";
                    }
                    else
                    {
                        script +=
                            $"{method.Name}:function({names}){{return new Promise(function(resolve,reject){{csBridge.invoke(JSON.stringify({{__key:\"{method.Name}\", __target:\"{name}\", {names2}}}), function(data){{resolve(JSON.parse(data));}}, reject, function(data){{resolve(data);}});}});}},\n";
                    }
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }

            PropertyInfo[] properties;

            try
            {
                properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where((m) => {
                        return !m.IsSpecialName;
                    }).OrderBy(p => p.Name).ToArray();

                foreach (var property in properties)
                {
                    var jsonAttribute = property.GetCustomAttribute(typeof(JsonIgnoreAttribute));

                    if (null != jsonAttribute) continue;

                    var koAttribute = property.GetCustomAttribute(typeof(KoObservableAttribute));

                    if (koAttribute is KoObservableAttribute atrbt)
                    {
                        script += atrbt.GetString(property.Name, name);
                    }
                    else
                    {
                        script +=
                            $"{property.Name}:ko.observable(0),\n";
                    }
                }

                if (target is INotifyPropertyChanged observable)
                {
                    observable.PropertyChanged += ViewModel_PropertyChanged;
                }

                if (isMobile)
                {
                    script +=
                        $"SetPropFilter:function(names){{invokeCSharp({{__key:\"_SetPropFilter\", __target:\"{name}\", __filters:names}})}},\n";
                }
                else
                {
                    script +=
                        $"SetPropFilter:function(names){{csBridge.invoke(JSON.stringify({{__key:\"_SetPropFilter\", __target:\"{name}\", __filters:names}}))}},\n";
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
            finally
            {
                script += "};";
            }

            _propFilter.Add(name, new List<string>());

            if (!_propSetterAdded)
            {
                if (isMobile)
                {
                    script +=
                        "window.setProperty=function(name, target, value){invokeCSharp({__key:\"set_\" + name, __target:target, __value:value})},\n";
                }
                else
                {
                    script +=
                        "window.setProperty=function(name, target, value){csBridge.invoke(JSON.stringify({__key:\"set_\" + name, __target:target, __value:value}))};";
                }

                _propSetterAdded = true;
            }

            script += $"window.{name}Ready && window.{name}Ready();\n";
            script += "}";

            Script += script;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ViewModel_PropertyChangedAsync(sender, e);
        }

        private void ViewModel_PropertyChangedAsync(object sender, PropertyChangedEventArgs e)
        {
            if (!_targetsToName.ContainsKey(sender)) return;
            var name = _targetsToName[sender];
            var propName = e?.PropertyName;
            var script = string.Empty;
            var header = string.Empty;
            if (sender is ILegacyCompliant observable)
            {
                header = observable.Header;
            }

            if (!string.IsNullOrEmpty(propName) && _propFilter[name].Contains(propName))
            {
                var oldCulture = CultureInfo.CurrentCulture;
                var oldUICulture = CultureInfo.CurrentUICulture;
                CultureInfo.CurrentCulture = _usCult;
                CultureInfo.CurrentUICulture = _usCult;
                var propInfo = sender.GetType().GetProperty(propName);

                if (null != propInfo)
                {
                    var value = ConvertValue(propInfo.GetValue(sender), propInfo);
                    script += $"{name}.{propName}({value});";

                    QueueScript(script);
                }

                CultureInfo.CurrentCulture = oldCulture;
                CultureInfo.CurrentUICulture = oldUICulture;
            }
        }

        /// <summary>
        /// Convert the property value to a Javascript value.
        /// </summary>
        /// <param name="propertyValue"></param>
        /// <returns></returns>
        private static string ConvertValue(object propertyValue, PropertyInfo source = null)
        {
            string val;

            switch (propertyValue)
            {
                case float[] floatArr:
                    if (source != null)
                    {
                        var jsonFloatAttribute = source.GetCustomAttribute<JsonFloatConversionAttribute>();
                        val = JsonConvert.SerializeObject(floatArr, new InvalidValueToNullConverter(jsonFloatAttribute?.InvalidValue ?? LDConstants.InvalidVal));
                    }
                    else
                    {
                        val = JArray.FromObject(floatArr).ToString(Formatting.None);
                    }
                    break;
                case string valStr:
                    val = "'" + valStr.Replace("\\", "\\\\").Replace("'", "`").Replace("\r", "\\r").Replace("\n", "\\n")
                        .Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029").Replace("</", "<\\/") + "'";
                    break;
                case null:
                    val = "undefined";
                    break;
                case Enum _:
                    val = $"{(long)(dynamic)propertyValue}";
                    break;
                case bool valBool:
                    val = valBool ? "true" : "false";
                    break;
                default:
                    val = propertyValue?.ToString() ?? "undefined";
                    break;
            }

            return val;
        }

        public bool EvaluatingScripts => _scriptQueue.Count > 0 || _scriptsInProgress > 0;

        private void QueueScript(string script)
        {
            if (script.Contains("FileList"))
            {
                EvaluateScript(script).SafeFireAndForget();

                return;
            }

            _scriptQueue.Enqueue(script);

            if (_scriptQueue.Count == 1 || (DateTime.Now - _lastQueueSendTime).TotalSeconds > 1)
            {
                _lastQueueSendTime = DateTime.Now;
                SendScriptQueueDelayed().SafeFireAndForget();
            }
        }

        private async Task SendScriptQueueDelayed()
        {
            var fullScript = string.Empty;

            await Task.Delay(TimeSpan.FromMilliseconds(150)); // wait for some scripts to accumulate.

            _scriptsInProgress = 1;

            while (_scriptQueue?.Count > 0)
            {
                if (_scriptQueue.TryDequeue(out var script))
                {
                    fullScript += script;
                    ++_scriptsInProgress;
                }
            }

            if (!string.IsNullOrEmpty(fullScript))
            {
                await EvaluateScript(fullScript);
            }
            _scriptsInProgress = 0;
        }

        protected void CleanUp()
        {
            foreach (var target in _targets.Values.ToList())
            {
                if (target is INotifyPropertyChanged observable)
                {
                    observable.PropertyChanged -= ViewModel_PropertyChanged;
                }
            }

            _targets.Clear();
        }

        #region IDisposable Support

        public virtual bool IsDisposed
        {
            get => _isDisposed;
            set => _isDisposed = value;
        }

        private bool _isDisposed;
        private CultureInfo _usCult = new CultureInfo("en-US");
        private ConcurrentQueue<string> _scriptQueue = new ConcurrentQueue<string>();
        private DateTime _lastQueueSendTime = DateTime.Now;

        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                CleanUp();

                while (_scriptQueue?.Count > 0)
                {
                    _scriptQueue.TryDequeue(out var _);
                }
                _scriptQueue = null;
                _usCult = null;
            }

            _isDisposed = true;
        }

        ~JavascriptBridgeBase()
        {
            Dispose(false);
        }


        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class JsonFloatConversionAttribute : Attribute
    {
        public double InvalidValue = -99.9;
    }
}
