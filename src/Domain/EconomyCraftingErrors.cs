/*
 * Prices, checks and applies shop purchases and crafts against a player's inventory, and scores
 * the crafting minigames that set craft quality. Quote runs every rule check and totals costs and
 * grants without changing state. Purchase and Craft call it first, and Apply then writes the
 * changes. Craft rebuilds the minigame from the request and recipe ids with
 * PrecisionCrafting.Challenge, scores the submitted proof with Judge, and passes the 0–100 score
 * to the granted items and to Refund. Rule failures are raised through JsonData.Require with a
 * code and a message.
 */
namespace Protocol1401.Domain;
using System.Text.Json.Nodes;

public static class Economy
{
    /// <summary>
    /// Scales the node's quantity, 1 when absent, by count; checked arithmetic throws on long
    /// overflow instead of wrapping, so quantity 3 with count 4 gives 12.
    /// </summary>
    public static AssetAmount Amount(JsonNode n,int count=1)=>new(JsonData.S(n,"type"),JsonData.S(n,"id"),checked((long)JsonData.I(n,"quantity",1)*count));
    /// <summary>
    /// A failed rule throws before any state changes, so inventory and profile stay as they were.
    /// The quote's Period is empty for crafts and a day key for offers.
    /// </summary>
    public static EconomyQuote Quote(ContentCatalog c,PlayerState s,string kind,string id,int count,DateTimeOffset now,bool developerShop=false)
    {
        JsonData.Require(count>0,"quantity","Quantity must be a positive integer.");
        var o=c.Get(kind=="craft"?"recipes":"offers",id);
        JsonData.Require(c.Available(kind=="craft"?"recipes":"offers",id),"retired","This item is no longer supplied.");
        string period="";
        List<AssetAmount> grants;
        if(kind=="craft")
        {
            // The blueprint is held as a material and needs a positive balance; a recipe with an
            // empty blueprint_id can never pass this check.
            JsonData.Require(JsonData.S(o,"blueprint_id").Length>0 && s.Inventory.Balance("materials",JsonData.S(o,"blueprint_id"))>0,"locked","A consumable blueprint is required.");
            grants=[Amount(JsonData.O(o,"output"),count)];
        }
        else
        {
            JsonData.Require(JsonData.S(o,"shop")!="debug" || developerShop,"debug_only","This offer is unavailable.");
            JsonData.Require(JsonData.S(o,"payment")=="local","billing_unavailable","External billing is unavailable.");
            grants=JsonData.A(o,"grants").Select(g=>Amount(g,count)).ToList();
            // A unique offer allows one copy, and only while none of its grants is held at all.
            if(JsonData.B(o,"unique"))JsonData.Require(count==1 && grants.All(g=>s.Inventory.Balance(g.Type,g.Id)==0),"owned","This unique item is already owned.");
            // Offers that grant only knowledge types are also limited to one copy, but they pass
            // while at least one grant is still missing.
            if(grants.All(g=>g.Type is "blueprints" or "part_blueprints" or "recipe_unlocks"))JsonData.Require(count==1 && grants.Any(g=>s.Inventory.Balance(g.Type,g.Id)==0),"owned","Knowledge is already owned.");
            // The day key is whole UTC days since the Unix epoch plus the offer id: 1,700,000,000
            // seconds gives day 19675 and the key "19675:" followed by the id.
            period=(now.ToUnixTimeSeconds()/86400).ToString()+":"+id;
            // The limit counts units, not purchases: with 2 bought today, a count of 3 passes only
            // when daily_limit is at least 5.
            if(o["daily_limit"]!=null)JsonData.Require((long)s.Profile.DailyPurchases.GetValueOrDefault(period)+count<=JsonData.I(o,"daily_limit"),"daily_limit","Daily purchase limit reached.");
        }
        // Cost lines for the same asset are merged and summed, so the check below sees the full
        // demand for each asset.
        var costs=JsonData.A(o,"costs").Select(a=>Amount(a,count)).GroupBy(a=>(a.Type,a.Id)).Select(g=>new AssetAmount(g.Key.Type,g.Key.Id,g.Sum(a=>a.Quantity))).ToList();
        // Only the inventory's Free amount can pay, not its whole Balance.
        foreach(var a in costs)JsonData.Require(s.Inventory.Free(a.Type,a.Id)>=a.Quantity,"insufficient","Materials or currency are insufficient.");
        return new EconomyQuote(costs,grants,period);
    }
    public static List<AssetAmount> Purchase(ContentCatalog c,PlayerState s,string id,int count,DateTimeOffset now,bool developerShop=false)
    { var q=Quote(c,s,"offer",id,count,now,developerShop); var changed=Apply(s.Inventory,q); s.Profile.DailyPurchases[q.Period]=checked(s.Profile.DailyPurchases.GetValueOrDefault(q.Period)+count); return changed; }
    public static (List<AssetAmount> Changed,CraftOutcome Outcome) Craft(ContentCatalog c,PlayerState s,string id,int count,string requestId,JsonArray proof)
    {
        var recipe=c.Get("recipes",id);
        // Crafts do not use the date, because their period stays empty.
        var q=Quote(c,s,"craft",id,count,DateTimeOffset.UtcNow);
        var output=JsonData.O(recipe,"output");
        var definition=c.Get(JsonData.S(output,"type"),JsonData.S(output,"id"));
        // The challenge depends only on the request id, the recipe id and the mode, so the same
        // ids always rebuild the same puzzle to judge against.
        var p=PrecisionCrafting.Challenge(c,JsonData.S(definition,"crafting_mode"),requestId,id);
        var score=PrecisionCrafting.Judge(c,p,proof);
        // Quality reaches only parts and modules whose growth has positive craft_bonus_steps;
        // other grants get score 0, but the refund below still uses the real score.
        var scoreApplies=JsonData.S(output,"type") is "parts" or "modules"
            && JsonData.N(JsonData.O(definition,"growth"),"craft_bonus_steps",0)>0;
        var changed=Apply(s.Inventory,q,scoreApplies?score:0);
        var refund=Refund(c,q.Costs,score);
        if(refund!=null){s.Inventory.Change(refund);changed.Add(refund);}
        // The craft counts as precise when the score reaches the crafting precise_score.
        return(changed,new CraftOutcome(score,score>=JsonData.I(JsonData.O(c.Rules,"crafting"),"precise_score"),refund));
    }
    public static AssetAmount? Refund(ContentCatalog c,IEnumerable<AssetAmount> costs,int score=100)
    {
        var rule=JsonData.O(JsonData.O(c.Rules,"crafting"),"refund");
        foreach(var cost in costs)
        {
            // Only the first material cost that meets minimum_cost and is not a blueprint material
            // is considered; the method returns on it even when the refund rounds to zero.
            if(cost.Type!="materials" || cost.Quantity<JsonData.I(rule,"minimum_cost") || JsonData.S(c.Get("materials",cost.Id),"blueprint_recipe_id").Length>0)continue;
            // The integer quotient by divisor is raised to minimum, capped at maximum and at cost
            // minus one, then scaled by score over score_divisor and floored. Cost 30, divisor 10,
            // minimum 1, maximum 5, score 80 and score_divisor 100 give 3, then 2.4, so 2.
            var amount=(long)Math.Floor(Math.Min((long)JsonData.I(rule,"maximum"),Math.Min(cost.Quantity-1,Math.Max((long)JsonData.I(rule,"minimum"),cost.Quantity/JsonData.I(rule,"divisor"))))*score/JsonData.N(rule,"score_divisor"));
            return amount>0?new AssetAmount("materials",cost.Id,amount):null;
        }
        return null;
    }
    static List<AssetAmount> Apply(Inventory inventory,EconomyQuote q,int score=0)
    {
        // Costs become negative changes, and the score goes only to positive changes (the grants),
        // so costs are removed unscored.
        var changes=q.Costs.Select(a=>a with{Quantity=-a.Quantity}).Concat(q.Grants).ToList();
        foreach(var c in changes)inventory.Change(c,c.Quantity>0?score:0);
        return changes;
    }
}
public static class PrecisionCrafting
{
    /// <summary>
    /// The payload carries data for all three games whatever the mode; only game and interaction
    /// depend on it.
    /// </summary>
    public static JsonObject Challenge(ContentCatalog c,string mode,string requestId,string recipeId)
    {
        JsonData.Require(mode is "fit" or "circuit" or "calibration","crafting_mode","This crafting game is unavailable.");
        var r=JsonData.O(c.Rules,"crafting"); var fit=JsonData.O(r,"fit"); var circuit=JsonData.O(r,"circuit"); var cal=JsonData.O(r,"calibration");
        string h=JsonData.Hash(requestId+":"+recipeId+":"+mode);
        int[] order=Enumerable.Range(0,JsonData.I(fit,"count")).ToArray();
        // A Fisher–Yates shuffle of the fit targets driven by the hash: each step reads the two
        // hex digits at position i*2 as a byte and takes it modulo i+1.
        for(int i=order.Length-1;i>0;i--){int j=Convert.ToInt32(h.Substring(i*2,2),16)%(i+1);(order[i],order[j])=(order[j],order[i]);}
        var route=JsonData.A(circuit,"route").Select(Point).ToArray();
        // Hex digits 8–9 decide whether the route is flipped top to bottom; Point returns new
        // arrays, so the flip leaves the catalog route untouched.
        if(Mirror(Convert.ToInt32(h.Substring(8,2),16),JsonData.N(circuit,"mirror_probability")))foreach(var q in route)q[1]=1-q[1];
        return new JsonObject{
            ["game"]=mode,
            ["interaction"]=JsonData.O(r,mode).DeepClone(),
            ["targets"]=JsonData.Node(order.Select(i=>new[]{JsonData.N(fit,"x_start")+i*JsonData.N(fit,"x_step"),JsonData.N(fit,"target_y")})),
            ["starts"]=JsonData.Node(Enumerable.Range(0,JsonData.I(fit,"count")).Select(i=>new[]{JsonData.N(fit,"x_start")+i*JsonData.N(fit,"x_step"),JsonData.N(fit,"start_y")})),
            ["route"]=JsonData.Node(route),
            ["beats"]=JsonData.A(cal,"beats").DeepClone(),
            ["duration"]=JsonData.N(cal,"duration")
        };
    }
    /// <summary>
    /// Rotates the byte right by one bit, so the low bit becomes the top bit, then compares it with
    /// (1−probability)*256. With probability 0.25 the threshold is 192, and sample 129 gives
    /// 128+64=192, which mirrors.
    /// </summary>
    public static bool Mirror(int sample,double probability){int raw=(sample&1)*128+(sample>>1);return raw>=(1-probability)*256;}
    /// <summary>
    /// Accepts only a two-number array with finite coordinates within ±2. Catalog route points and
    /// puzzle targets pass through it too, so they must follow the same rule.
    /// </summary>
    static double[] Point(JsonNode p){JsonData.Require(p is JsonArray a && a.Count==2,"proof_incomplete","A path point needs two coordinates.");var v=((JsonArray)p).Select(n=>n.GetValue<double>()).ToArray();JsonData.Require(v.All(x=>double.IsFinite(x)&&Math.Abs(x)<=2),"proof_incomplete","Path coordinates are invalid.");return v;}
    static double[][] Path(JsonNode n)
    {JsonData.Require(n is JsonArray a && a.Count>=2 && a.Count<=512,"proof_incomplete","Complete the crafting path.");return((JsonArray)n).Select(Point).ToArray();}
    static double Distance(double[] a,double[] b)=>Math.Sqrt(Math.Pow(a[0]-b[0],2)+Math.Pow(a[1]-b[1],2));
    /// <summary>
    /// Distance from p to segment ab; clamping t to [0,1] measures points beyond either end to that
    /// endpoint.
    /// </summary>
    static double Segment(double[] p,double[] a,double[] b){double dx=b[0]-a[0],dy=b[1]-a[1],t=Math.Clamp(((p[0]-a[0])*dx+(p[1]-a[1])*dy)/(dx*dx+dy*dy),0,1);return Distance(p,new[]{a[0]+t*dx,a[1]+t*dy});}
    public static int Judge(ContentCatalog c,JsonObject puzzle,JsonArray proof)
    {
        var r=JsonData.O(c.Rules,"crafting");
        var fit=JsonData.O(r,"fit");
        var circuit=JsonData.O(r,"circuit");
        var cal=JsonData.O(r,"calibration");
        double total=0;
        switch(JsonData.S(puzzle,"game"))
        {
            case "fit":
                // Each path must start within start_tolerance of its own socket. Its end earns
                // credit that falls linearly to zero at error_distance from its shuffled target,
                // averaged over sockets: an end 0.03 off with error_distance 0.1 earns 0.7.
                JsonData.Require(proof.Count==JsonData.I(fit,"count"),"proof_incomplete","Connect all sockets.");
                for(int i=0;i<JsonData.I(fit,"count");i++)
                {
                    var path=Path(proof[i]);
                    JsonData.Require(Distance(path[0],new[]{JsonData.N(fit,"x_start")+i*JsonData.N(fit,"x_step"),JsonData.N(fit,"start_y")})<=JsonData.N(fit,"start_tolerance"),"proof_incomplete","Start at the socket.");
                    total+=Math.Clamp(1-Distance(path[^1],Point(JsonData.A(puzzle,"targets")[i]))/JsonData.N(fit,"error_distance"),0,1)/JsonData.I(fit,"count");
                }
                break;
            case "circuit":
                JsonData.Require(proof.Count==1,"proof_incomplete","Complete one circuit path.");
                var p=Path(proof[0]);
                var route=JsonData.A(puzzle,"route").Select(Point).ToArray();
                JsonData.Require(Distance(p[0],route[0])<=JsonData.N(circuit,"start_tolerance"),"proof_incomplete","Start at the circuit entry.");
                // next is the next waypoint to reach, and waypoints only count when they are
                // passed in order.
                int next=1;
                double quality=0;
                foreach(var q in p)
                {
                    var d=Enumerable.Range(0,route.Length-1).Min(i=>Segment(q,route[i],route[i+1]));
                    quality+=Math.Clamp(1-d/JsonData.N(circuit,"error_distance"),0,1);
                    if(next<route.Length&&Distance(q,route[next])<JsonData.N(circuit,"error_distance"))next++;
                }
                // The score is waypoint coverage times mean point quality: with 5 route points and
                // next=4, coverage is 3/4, and a mean quality of 0.8 gives 0.6.
                total=(next-1)/(double)(route.Length-1)*quality/p.Length;
                break;
            case "calibration":
                JsonData.Require(proof.Count==JsonData.A(cal,"beats").Count,"proof_incomplete","Complete all calibration beats.");
                for(int i=0;i<proof.Count;i++)
                {
                    int time=proof[i].GetValue<int>();
                    // Each time must lie within [0, maximum_time] and be at least minimum_spacing
                    // after the previous one.
                    JsonData.Require(time>=0&&time<=JsonData.I(cal,"maximum_time")&&(i==0||time-proof[i-1].GetValue<int>()>=JsonData.I(cal,"minimum_spacing")),"proof_incomplete","Calibration timing is invalid.");
                    total+=Math.Clamp(1-Math.Abs(time-JsonData.A(puzzle,"beats")[i].GetValue<int>())/JsonData.N(cal,"error_ms"),0,1)/JsonData.A(cal,"beats").Count;
                }
                break;
            default:
                throw new RuleException("crafting_mode","Unknown crafting game.");
        }
        // Rounds half up to a whole percentage, so 0.675 becomes 68.
        return Math.Clamp((int)Math.Floor(total*100+.5),0,100);
    }
}
