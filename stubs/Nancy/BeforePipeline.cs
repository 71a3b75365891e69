// Stands in for Nancy's before-request pipeline: hooks added with Before += ctx => ...; the first
// hook that returns a response ends the request with it.
using System;
using System.Collections.Generic;

namespace Nancy
{
    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, Response>> _hooks = new List<Func<NancyContext, Response>>();

        public static BeforePipeline operator +(BeforePipeline pipeline, Func<NancyContext, Response> hook)
        {
            pipeline._hooks.Add(hook);
            return pipeline;
        }

        internal Response Invoke(NancyContext context)
        {
            foreach (var hook in _hooks)
            {
                var response = hook(context);
                if (response != null)
                {
                    return response;
                }
            }
            return null;
        }
    }
}
